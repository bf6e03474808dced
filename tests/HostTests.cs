/*
 * Starts and stops the module through ModuleTest and checks what outlives a shutdown. After a
 * stop, the connector is cleared and the script store file is written. On the next start, the
 * store is matched against the scripts folder. Each test gets its own root folder, so any store
 * found at start comes from an earlier Start in the same test.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Ixvera.Ctlrsvc.JDFProcessor.Server.XsltStore;
using Ixvera.ctlrsvc.Persist.Core;
using Ixvera.IFace.Jdfprocessori;
using Xunit;

namespace Ixvera.Ctlrsvc.JDFProcessor.Tests
{
    public class HostTests : ModuleTest
    {
        [Fact]
        public void ModuleStartsServesSessionsAndShutsDown()
        {
            IJdfProcessorServer server = Start();

            Assert.NotNull(server);
            // Each of the three client kinds is expected to register and unregister at once
            // without error.
            server.RegisterManagementClient("management").Unregister();
            server.RegisterTransformationClient("transformation").Unregister();
            server.RegisterLoggingClient("logging").Unregister();
            Stop();
            // After ShutDown the connector gives null, so no new session can be got through it.
            Assert.Null(JdfProcessorServerConnector.Connect());
            Assert.True(File.Exists(StoreFile));
        }

        [Fact]
        public void ScriptsSurviveARestartInOrderWithTheirFlags()
        {
            IJdfProcessorManagementSession session = Start().RegisterManagementClient("management");
            AddScripts(session, "b", "a");
            session.EnableTransformationScript(new[] { "b" }.ToList(), false);
            // The store may not be written by the time EnableTransformationScript returns. The
            // test therefore polls the file for up to cTimeout until b's REM_FALSE flag shows, and
            // only then stops.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(StoreFile) && File.ReadAllText(StoreFile).Contains("REM_FALSE"), cTimeout));
            Stop();

            string store = File.ReadAllText(StoreFile);
            // The store keeps the flag as the label REM_TRUE or REM_FALSE right after each script
            // id. It keeps the entries in the order the scripts were added, b before a.
            Assert.Contains("ATTR_XSLT_SCRIPT_ID=\"b\" ATTR_XSLT_SCRIPT_ENABLED=\"REM_FALSE\"", store);
            Assert.Contains("ATTR_XSLT_SCRIPT_ID=\"a\" ATTR_XSLT_SCRIPT_ENABLED=\"REM_TRUE\"", store);
            var scripts = Start().RegisterManagementClient("management").GetTransformationScriptList();
            Assert.Equal(new[] { "b:False", "a:True" }, scripts.Select(s => s.ScriptId + ":" + s.Enabled));
            // The converter registered for the enabled attribute is expected to map a default of
            // "1" to the label REM_TRUE.
            ITypeAdaptor enabledFlag = Storage.mAttributeValueConvertors[Storage.Attributes.ATTR_XSLT_SCRIPT_ENABLED];
            Assert.Equal("REM_TRUE", enabledFlag.GetDefault("1"));
        }

        [Fact]
        public void RecoveryMatchesTheStoreToTheScriptsFolder()
        {
            AddScripts(Start().RegisterManagementClient("management"), "a", "b", "c");
            Stop();
            // Leaves the store with an entry that lacks its file (b), a file that lacks an entry
            // (orphan.xslt) and a leftover folder under the temp folder, so the next start has all
            // three to recover from.
            File.Delete(Path.Combine(ScriptsFolder, "b.xslt"));
            File.WriteAllText(Path.Combine(ScriptsFolder, "orphan.xslt"), "");
            Directory.CreateDirectory(Path.Combine(TempFolder, "left"));

            var scripts = Start().RegisterManagementClient("management").GetTransformationScriptList();
            Assert.Equal(new[] { "a", "c" }, scripts.Select(s => s.ScriptId));
            Assert.False(File.Exists(Path.Combine(ScriptsFolder, "orphan.xslt")));
            Assert.False(Directory.Exists(TempFolder));
            Stop();

            // With every script file gone, every store entry lacks its file, so the list after
            // restart is expected to be empty.
            foreach (string file in Directory.GetFiles(ScriptsFolder))
            {
                File.Delete(file);
            }
            Assert.Empty(Start().RegisterManagementClient("management").GetTransformationScriptList());
        }
    }
}
