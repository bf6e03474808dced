// Stand-in for the product's diagnostics library (Ixvera.Proglibs.Dus): traces go to standard error,
// and a failed Assert or a Fatal throws instead of stopping the process.
using System;

namespace Ixvera.Proglibs.Dus
{
    public static class Dus
    {
        public const string cDusDomain = "DUS";

        public static void Trace1(string message, string domain = cDusDomain)
        {
            Trace(1, message, domain);
        }

        public static void Trace2(string message, string domain = cDusDomain)
        {
            Trace(2, message, domain);
        }

        public static void Trace3(string message, string domain = cDusDomain)
        {
            Trace(3, message, domain);
        }

        private static void Trace(int level, string message, string domain)
        {
            Console.Error.WriteLine(string.Format("[{0}] {1}: {2}", level, domain, message));
        }

        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                Fatal("Assert failed: " + message);
            }
        }

        public static void Fatal(string message)
        {
            Fatal(message, cDusDomain);
        }

        public static void Fatal(string message, string domain)
        {
            Trace(1, message, domain);
            throw new InvalidOperationException(message);
        }

        public static void FatalException(Exception exception, string domain)
        {
            Trace(1, exception.ToString(), domain);
            throw new InvalidOperationException(exception.Message, exception);
        }
    }
}
