/*
 * Base for the module tests: each instance makes its own folder under the system temp path and
 * points OCEROOT and OCETEMP at it. It resets the process-wide settings held by the persistence
 * stub and lets a test start and stop the module as the host does. Environment variables and the
 * stub's settings tree are shared by the whole process, which is why parallel test runs are turned
 * off below. Helpers write test stylesheets, hand tickets to the file manager, run a
 * transformation and wait on replies. Dispose shuts down a module left running and then deletes
 * the folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Ixvera.Ctlrsvc.JDFProcessor.Server;
using Ixvera.IFace.Filemanageri;
using Ixvera.IFace.Jdfprocessori;
using Ixvera.IFace.Persisti;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvera.Ctlrsvc.JDFProcessor.Tests
{
    /// <summary>
    /// Points OCEROOT and OCETEMP at a fresh folder, puts the shared settings into a known state and
    /// starts and stops the module as the host does.
    /// </summary>
    public abstract class ModuleTest : IDisposable
    {
        /// <summary>
        /// Prefix of the module's settings; an attribute name is appended to it, as in cSettings +
        /// "ATTR_JDF_LOGGING_ENABLED".
        /// </summary>
        protected const string cSettings = "rem:/RES_CTLRSVC_SETTINGS/RES_JDFPROCESSOR/";
        protected const string cJmfStatus = "rem:/RES_LIST_INPUT_CHANNELS/RES_INPUT_CHANNEL[@ATTR_CHANNEL_TYPE=CHANNEL_JMF]/ATTR_COMM_STATUS";
        protected static readonly TimeSpan cTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// An identity stylesheet whose root-element template copies the root with its attributes
        /// and children, then adds the {0} fragment as the last child. It holds no other braces, so
        /// string.Format fills only {0}.
        /// </summary>
        private const string cXslt = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">"
            + "<xsl:template match=\"@*|node()\"><xsl:copy><xsl:apply-templates select=\"@*|node()\"/></xsl:copy></xsl:template>"
            + "<xsl:template match=\"/*\"><xsl:copy><xsl:apply-templates select=\"@*|node()\"/>{0}</xsl:copy></xsl:template>"
            + "</xsl:stylesheet>";
        /// <summary>
        /// The root carries a Type attribute, so a stylesheet written by WriteScript with failing
        /// set always stops on this ticket.
        /// </summary>
        protected const string cTicket = "<JDF xmlns=\"http://www.CIP4.org/JDFSchema_1_1\" Type=\"Product\" ID=\"t1\">{0}</JDF>";

        protected readonly string mRoot;
        private JDFProcessorServer mServer;

        protected ModuleTest(bool logging = false)
        {
            // xUnit makes a new instance for each test, so the GUID gives every test its own root.
            mRoot = Path.Combine(Path.GetTempPath(), "jdfprocessor-" + Guid.NewGuid().ToString());
            Directory.CreateDirectory(mRoot);
            Environment.SetEnvironmentVariable("OCEROOT", mRoot);
            Environment.SetEnvironmentVariable("OCETEMP", Path.Combine(mRoot, "zips"));
            // The stub keeps one settings tree for the process, so values changed by an earlier
            // test are put back here: transformation on, logging as asked, JMF channel down.
            // Setting an attribute the tree lacks returns false, which is not checked.
            IServerSession settings = PersistConnector.Connect().RegisterClient("tests");
            settings.SetStringAttributeByPathUnconverted(cSettings + "ATTR_JDF_TRANSFORMATION_ENABLED", "REM_TRUE");
            settings.SetStringAttributeByPathUnconverted(cSettings + "ATTR_JDF_LOGGING_ENABLED", logging ? "REM_TRUE" : "REM_FALSE");
            settings.SetStringAttributeByPathUnconverted(cJmfStatus, "COMM_DOWN");
        }

        protected string ScriptsFolder { get { return Path.Combine(mRoot, @"XSLT\scripts"); } }
        protected string TempFolder { get { return Path.Combine(mRoot, @"XSLT\temp"); } }
        protected string StoreFile { get { return Path.Combine(mRoot, @"bin\xslt_config.xml"); } }
        protected string JdfLog { get { return Path.Combine(mRoot, "Logs", "JDF", "JDFLog.trc"); } }

        protected IJdfProcessorServer Start()
        {
            // Each Start makes a new module object, and the test then reaches it through the
            // connector, as clients do.
            mServer = new JDFProcessorServer();
            mServer.StartUp();
            return JdfProcessorServerConnector.Connect();
        }

        protected void Stop()
        {
            mServer.ShutDown();
            // Cleared so that Dispose does not shut the module down a second time.
            mServer = null;
        }

        /// <summary>
        /// A stylesheet that copies the ticket and appends a Step element named after the script;
        /// failing, it stops on a ticket with a Type attribute instead.
        /// </summary>
        protected string WriteScript(string id, bool failing = false)
        {
            // Written outside ScriptsFolder; AddTransformationScript is expected to copy it there
            // as <id>.xslt, with the file name giving the script id.
            string folder = Path.Combine(mRoot, "in");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, id + ".xsl");
            // xsl:message with terminate="yes" aborts the transformation whenever the root element
            // has a Type attribute.
            string step = failing ? "<xsl:if test=\"@Type\"><xsl:message terminate=\"yes\">fail</xsl:message></xsl:if>"
                : "<Step>" + id + "</Step>";
            File.WriteAllText(path, string.Format(cXslt, step));
            return path;
        }

        protected void AddScripts(IJdfProcessorManagementSession session, params string[] ids)
        {
            foreach (string id in ids)
            {
                Assert.Equal(ValidationResult.Succeeded, session.AddTransformationScript(WriteScript(id)));
            }
        }

        /// <summary>
        /// Hands a ticket to the file manager as the controller's input does.
        /// </summary>
        protected static int HandInTicket(string content, out string path)
        {
            int fileId;
            // The file manager assigns the path, and writing and then closing in WRITE mode
            // mirrors the controller's input. The out path lets a test read the ticket back
            // afterwards, where the result is expected in place.
            IFile file = FilemanagerConnector.Connect().CreateFile(FileType.JDF, out fileId);
            Assert.True(file.OpenFile(OpenMode.WRITE, out path));
            File.WriteAllText(path, content);
            file.Close(OpenMode.WRITE);
            return fileId;
        }

        /// <summary>
        /// Hands the ticket to the session and waits until it is told the transformation is done.
        /// </summary>
        protected static void Transform(IJdfProcessorTransformationSession session, int fileId)
        {
            Reply done = new Reply();
            // The document id "log" + fileId is what the JDF log is expected to name.
            Assert.True(session.TransformTicketAsynchronous(fileId, "log" + fileId, done));
            Assert.Equal("done", done.Wait());
        }

        public void Dispose()
        {
            if (mServer != null)
            {
                Stop();
            }
            Directory.Delete(mRoot, true);
        }

        /// <summary>
        /// One reply object serves all three callback kinds: TransformationDone gives "done",
        /// Succeeded gives its path and Failed gives null. A TaskCompletionSource accepts only one
        /// result, so a second callback on the same Reply would throw.
        /// </summary>
        protected class Reply : ITransformationDoneNotification, IExportTransformationScriptsReplyHandler, ICreateJmfJdfLogfileReplyHandler
        {
            public readonly TaskCompletionSource<string> Result = new TaskCompletionSource<string>();

            public void TransformationDone() { Result.SetResult("done"); }
            public void Succeeded(string path) { Result.SetResult(path); }
            public void Failed() { Result.SetResult(null); }

            public string Wait()
            {
                // Fails the test if no callback arrives within cTimeout.
                Assert.True(Result.Task.Wait(cTimeout));
                return Result.Task.Result;
            }
        }
    }
}
