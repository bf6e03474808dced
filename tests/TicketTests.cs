/*
 * Runs tickets through the transformation session with JDF logging switched on by the base
 * constructor. It checks the order scripts run in, the cases where a ticket must be left as handed
 * in, and the file manager client's persistency counting and recovery.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Ixvera.Ctlrsvc.JDFProcessor.Server;
using Ixvera.IFace.AO;
using Ixvera.IFace.Filemanageri;
using Ixvera.IFace.Jdfprocessori;
using Xunit;

namespace Ixvera.Ctlrsvc.JDFProcessor.Tests
{
    public class TicketTests : ModuleTest
    {
        public TicketTests() : base(logging: true)
        {
        }

        [Fact]
        public void EnabledScriptsRunInStoreOrder()
        {
            IJdfProcessorServer server = Start();
            IJdfProcessorManagementSession management = server.RegisterManagementClient("management");
            AddScripts(management, "b", "skipped", "a");
            management.EnableTransformationScript(new[] { "skipped" }.ToList(), false);
            string ticket;
            int fileId = HandInTicket(string.Format(cTicket, ""), out ticket);

            Transform(server.RegisterTransformationClient("input"), fileId);
            XNamespace jdf = "http://www.CIP4.org/JDFSchema_1_1";
            XElement result = XDocument.Load(ticket).Root;
            Assert.Equal(jdf + "JDF", result.Name);
            // Each script appends its Step after the children already there, so document order is
            // run order, and the disabled script adds none. Step comes from a stylesheet with no
            // default namespace, so it has none, while the root keeps the JDF namespace.
            Assert.Equal(new[] { "b", "a" }, result.Elements("Step").Select(s => s.Value));
            // After a successful run no intermediate folder is left under the temp folder.
            Assert.Empty(Directory.GetDirectories(TempFolder));

            string log = File.ReadAllText(JdfLog);
            // The log is expected to hold the document id passed by Transform, the input ticket
            // and the transformed content.
            Assert.Contains("Document ID = log" + fileId, log);
            Assert.Contains("input ticket", log);
            Assert.Contains("<Step>b</Step>", log);
        }

        [Fact]
        public void TicketsAreLeftUnchangedWhereNotToBeTransformed()
        {
            IJdfProcessorServer server = Start();
            IJdfProcessorTransformationSession session = server.RegisterTransformationClient("input");
            IJdfProcessorManagementSession management = server.RegisterManagementClient("management");
            AddScripts(management, "a");
            string chart, notXml, failing;
            // A ticket carrying this Comment is expected to be left alone even with script a
            // enabled.
            string chartContent = string.Format(cTicket, "<Comment Name=\"ixvera:ColorManagement\">disabled</Comment>");
            int chartId = HandInTicket(chartContent, out chart);
            int notXmlId = HandInTicket("no ticket", out notXml);

            Transform(session, chartId);
            Assert.Equal(chartContent, File.ReadAllText(chart));
            Transform(session, notXmlId);
            Assert.Equal("no ticket", File.ReadAllText(notXml));
            // An unknown file id still gets TransformationDone, since Transform waits for "done".
            Transform(session, 424242);

            Assert.Equal(ValidationResult.Succeeded, management.AddTransformationScript(WriteScript("fails", failing: true)));
            int failingId = HandInTicket(string.Format(cTicket, ""), out failing);
            Transform(session, failingId);
            // Script a was added first and runs before fails. When fails stops, the ticket stays
            // exactly as handed in, without Step a.
            Assert.Equal(string.Format(cTicket, ""), File.ReadAllText(failing));
            string name = Path.GetFileNameWithoutExtension(failing);
            // After a failure the intermediate files are kept: the one folder holding <name>_0.jdf
            // is expected to hold <name>_1.jdf too. Single also checks that only one folder holds
            // that _0 file.
            string steps = Directory.GetDirectories(TempFolder).Single(d => File.Exists(Path.Combine(d, name + "_0.jdf")));
            Assert.True(File.Exists(Path.Combine(steps, name + "_1.jdf")));
            Assert.Contains("Exception in the script fails", File.ReadAllText(JdfLog));
        }

        [Fact]
        public void FileManagerClientOpensFilesAndRecovers()
        {
            // The client is driven directly here, on its own active object, not through the
            // module.
            IActiveObject activeObject = ActiveObjectFactory.CreateActiveObject();
            FileManagerClient client = new FileManagerClient(activeObject);
            client.Connect();
            string path;
            int fileId = HandInTicket("ticket", out path);

            IFileManagerFile file = client.GetFile(fileId);
            string opened;
            file.Open(OpenMode.READ, out opened);
            Assert.Equal(path, opened);
            file.Close();
            file.IncrementFilePersistency();
            // Before RecoverInternal has run, incrementing by id is expected to throw
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => client.TryIncrementFilePersistency(fileId));

            TaskCompletionSource<bool> recovered = new TaskCompletionSource<bool>();
            // RecoverInternal is scheduled on the active object, and its completion callback
            // records IsScheduled, which the test expects to be true when the callback runs.
            activeObject.Schedule(() => client.RecoverInternal(() => recovered.SetResult(activeObject.IsScheduled)));
            Assert.True(recovered.Task.Wait(cTimeout) && recovered.Task.Result);
            Assert.True(client.TryIncrementFilePersistency(fileId));
            Assert.False(client.TryIncrementFilePersistency(424242));
            // Two successful increments, one on the file and one by id, are undone by two
            // decrements, and only the second decrement removes the file.
            client.DecrementFilePersistency(fileId);
            Assert.True(File.Exists(path));
            client.DecrementFilePersistency(fileId);
            Assert.False(File.Exists(path));
            client.Disconnect();
        }
    }
}
