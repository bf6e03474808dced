using System;
using Ixvera.Ctlrsvc.JDFProcessor.Server;

namespace Ixvera.Ctlrsvc.JDFProcessor.Example
{
    /// <summary>
    /// Does the controller host's part: starts the module, keeps it running until a line is entered or
    /// standard input ends, and shuts it down.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            JDFProcessorServer server = new JDFProcessorServer();
            server.StartUp();
            Console.WriteLine("JDF processor module runs; enter a line to stop it.");
            Console.ReadLine();
            server.ShutDown();
            return 0;
        }
    }
}
