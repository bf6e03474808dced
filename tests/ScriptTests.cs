/*
 * Drives the management session through adding scripts, list order, enabling, moving, deleting and
 * exporting, plus the static ticket header rewrite. Scripts come from WriteScript, which names
 * each after its id and makes it append a Step element. A ticket's content therefore shows which
 * scripts ran and in what order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Ixvera.IFace.Jdfprocessori;
using Xunit;

namespace Ixvera.Ctlrsvc.JDFProcessor.Tests
{
    public class ScriptTests : ModuleTest
    {
        private static IEnumerable<string> Ids(List<Script> scripts)
        {
            return scripts.Select(s => s.ScriptId);
        }

        [Fact]
        public void AddGivesItsThreeResults()
        {
            IJdfProcessorManagementSession session = Start().RegisterManagementClient("management");
            // Well-formed XML that is not a stylesheet, so the add gives InvalidScript rather than
            // failing on the file.
            string notXslt = Path.Combine(mRoot, "plain.xsl");
            File.WriteAllText(notXslt, "<NoStylesheet/>");

            Assert.Equal(ValidationResult.Succeeded, session.AddTransformationScript(WriteScript("a")));
            Assert.True(File.Exists(Path.Combine(ScriptsFolder, "a.xslt")));
            // A newly added script is enabled.
            Assert.True(session.GetTransformationScriptList().Single().Enabled);
            // WriteScript rewrites the same a.xsl, whose name gives the id already taken, so the
            // second add is refused.
            Assert.Equal(ValidationResult.AlreadyExistingScript, session.AddTransformationScript(WriteScript("a")));
            Assert.Equal(ValidationResult.InvalidScript, session.AddTransformationScript(notXslt));
            // An empty path is also reported as InvalidScript rather than raising an exception.
            Assert.Equal(ValidationResult.InvalidScript, session.AddTransformationScript(""));
            Assert.Equal(new[] { "a" }, Ids(session.GetTransformationScriptList()));
        }

        [Fact]
        public void ListsFollowTheStoreOrder()
        {
            IJdfProcessorManagementSession session = Start().RegisterManagementClient("management");
            AddScripts(session, "c", "a", "b");
            session.EnableTransformationScript(new List<string>() { "a" }, false);

            // The order of adding, c, a, b, is kept. Disabling a keeps it in its place in the full
            // list and only leaves it out of the enabled list.
            Assert.Equal(new[] { "c", "a", "b" }, Ids(session.GetTransformationScriptList()));
            Assert.Equal(new[] { "c", "b" }, Ids(session.GetEnabledTransformationScriptList()));
            string path = Path.Combine(ScriptsFolder, "a.xslt");
            Assert.Equal(path, session.GetScriptPath("a"));
            Assert.Equal(path, session.RetrieveScriptPath("a"));
            // An id holding a path part is expected to give an empty string rather than a resolved
            // path.
            Assert.Equal("", session.GetScriptPath("../a"));
            // The URI list holds all three scripts in store order, the disabled one too, so index
            // 1 is a's file URI.
            Assert.Equal(new Uri(path).AbsoluteUri, session.GetTransformationScriptURIList()[1]);
            Assert.Equal(3, session.GetTransformationScriptURIList().Count);
        }

        [Fact]
        public void EnablingDecidesWhetherTicketsAreTransformed()
        {
            IJdfProcessorServer server = Start();
            IJdfProcessorManagementSession session = server.RegisterManagementClient("management");
            IJdfProcessorTransformationSession transformation = server.RegisterTransformationClient("input");
            string ticket;
            int fileId = HandInTicket(string.Format(cTicket, ""), out ticket);
            // The transformation setting is on from the constructor, yet with no scripts
            // transformation is reported off; it needs at least one enabled script.
            Assert.False(transformation.IsTransformationEnabled());
            AddScripts(session, "a", "b");

            session.EnableTransformationScript(new List<string>() { "a", "b" }, false);
            Assert.Empty(session.GetEnabledTransformationScriptList());
            Assert.False(transformation.IsTransformationEnabled());
            // With no enabled script the call returns false. A null handler is passed because no
            // callback is expected.
            Assert.False(transformation.TransformTicketAsynchronous(fileId, "log", null));
            session.EnableTransformationScript(new List<string>() { "b" }, true);
            Assert.Equal(new[] { "b" }, Ids(session.GetEnabledTransformationScriptList()));
            Assert.True(transformation.IsTransformationEnabled());
        }

        [Fact]
        public void MovesFollowTheirMethods()
        {
            IJdfProcessorManagementSession session = Start().RegisterManagementClient("management");
            AddScripts(session, "a", "b", "c");
            session.EnableTransformationScript(new List<string>() { "b" }, false);

            // Starting from a, b, c, MOVE_UP shifts b one place toward the end, giving a, c, b. At
            // the last place a second MOVE_UP changes nothing, and MOVE_DOWN then shifts b back
            // toward the start.
            session.MoveTransformationScript("b", MoveMethod.MOVE_UP);
            Assert.Equal(new[] { "a", "c", "b" }, Ids(session.GetTransformationScriptList()));
            session.MoveTransformationScript("b", MoveMethod.MOVE_UP);
            Assert.Equal(new[] { "a", "c", "b" }, Ids(session.GetTransformationScriptList()));
            session.MoveTransformationScript("b", MoveMethod.MOVE_DOWN);
            Assert.Equal(new[] { "a", "b", "c" }, Ids(session.GetTransformationScriptList()));
            session.MoveTransformationScript("c", MoveMethod.MOVE_TO_TOP);
            Assert.Equal(new[] { "c", "a", "b" }, Ids(session.GetTransformationScriptList()));
            session.MoveTransformationScript("c", MoveMethod.MOVE_TO_BOTTOM);
            // An unknown id is ignored without an exception.
            session.MoveTransformationScript("unknown", MoveMethod.MOVE_TO_TOP);
            Assert.Equal(new[] { "a", "b", "c" }, Ids(session.GetTransformationScriptList()));
            // b's disabled flag moved with it, so only a and c are enabled.
            Assert.Equal(new[] { "a", "c" }, Ids(session.GetEnabledTransformationScriptList()));
        }

        [Fact]
        public void DeleteRemovesEntryFileAndCachedTransform()
        {
            IJdfProcessorServer server = Start();
            IJdfProcessorManagementSession session = server.RegisterManagementClient("management");
            AddScripts(session, "a", "b");

            session.DeleteTransformationScript(new List<string>() { "a" });
            Assert.Equal(new[] { "b" }, Ids(session.GetTransformationScriptList()));
            Assert.False(File.Exists(Path.Combine(ScriptsFolder, "a.xslt")));
            // After the delete, the id a can be added again, this time as a failing script.
            Assert.Equal(ValidationResult.Succeeded, session.AddTransformationScript(WriteScript("a", failing: true)));
            string ticket;
            int fileId = HandInTicket(string.Format(cTicket, ""), out ticket);
            Transform(server.RegisterTransformationClient("input"), fileId);
            // b appends its Step, then the new a stops on the Type attribute, and the ticket is
            // left exactly as handed in, without even Step b. The deleted a would have appended
            // Step a and succeeded, so this shows the new stylesheet is the one that ran.
            Assert.Equal(string.Format(cTicket, ""), File.ReadAllText(ticket));
        }

        [Fact]
        public void ExportZipsTheScriptsWithTheirDescription()
        {
            IJdfProcessorManagementSession session = Start().RegisterManagementClient("management");
            Reply none = new Reply();
            // With no scripts to export, the reply is Failed, which gives null.
            session.ExportTransformationScripts(Path.Combine(mRoot, "none.zip"), none);
            Assert.Null(none.Wait());
            AddScripts(session, "a", "b");
            session.EnableTransformationScript(new List<string>() { "b" }, false);
            string zip = Path.Combine(mRoot, "export.zip");
            Reply reply = new Reply();

            session.ExportTransformationScripts(zip, reply);
            Assert.Equal(zip, reply.Wait());
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                // Entry names are sorted here, so their order inside the archive does not matter.
                Assert.Equal(new[] { "a.xslt", "b.xslt", "ScriptDescription.xml" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
                string description = new StreamReader(archive.GetEntry("ScriptDescription.xml").Open()).ReadToEnd();
                // Line breaks are normalized to \r\n so the match holds whatever
                // Environment.NewLine is. The description records b as disabled.
                Assert.Contains("<ScriptId>b</ScriptId>\r\n    <Enabled>false</Enabled>", description.Replace(Environment.NewLine, "\r\n"));
            }
            // The description file is built for the archive but not left behind in the scripts
            // folder.
            Assert.False(File.Exists(Path.Combine(ScriptsFolder, "ScriptDescription.xml")));
            Reply failed = new Reply();
            // A target whose folder does not exist makes the export report Failed.
            session.ExportTransformationScripts(Path.Combine(mRoot, "missing", "export.zip"), failed);
            Assert.Null(failed.Wait());
        }

        [Fact]
        public void ChangeTicketHeaderAndSaveWritesTicketsOfTwoLinesOrMore()
        {
            string input = Path.Combine(mRoot, "in.jdf");
            string output = Path.Combine(mRoot, "out.jdf");
            File.WriteAllText(input, "<JDF>\n</JDF>\n");
            // Each line break in the output is followed by two spaces: "<JDF>\n</JDF>\n" becomes
            // "<JDF>\n  </JDF>\n  ".
            Server.TicketTransformation.ChangeTicketHeaderAndSave(input, output);
            Assert.Equal("<JDF>\n  </JDF>\n  ", File.ReadAllText(output));

            File.WriteAllText(input, "<JDF/>");
            // A ticket on a single line produces no output file at all.
            Server.TicketTransformation.ChangeTicketHeaderAndSave(input, Path.Combine(mRoot, "none.jdf"));
            Assert.False(File.Exists(Path.Combine(mRoot, "none.jdf")));
        }
    }
}
