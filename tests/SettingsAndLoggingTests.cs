/*
 * Checks the settings server, the switch that decides what the JDF log holds, the JMF status log
 * and the log file archive. Settings are read and written by their full rem:/ path through
 * SetSetting and GetSetting. The base constructor has left transformation on, logging off and the
 * JMF channel down.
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
    public class SettingsAndLoggingTests : ModuleTest
    {
        private static void Set(ISettings settings, string key, string value)
        {
            // Wraps one key and value in the list SetSetting takes.
            settings.SetSetting(new List<SettingItem>() { new SettingItem() { Key = key, Value = value } });
        }

        [Fact]
        public void SettingsAreReadAndWritten()
        {
            IJdfProcessorServer server = Start();
            ISettings settings = server.GetSettingsServer("settings");
            IJdfProcessorTransformationSession transformation = server.RegisterTransformationClient("input");
            AddScripts(server.RegisterManagementClient("management"), "a");
            // Two known settings and one key that is not a rem:/ path.
            List<string> keys = new List<string>() { cSettings + "ATTR_JDF_TRANSFORMATION_ENABLED", cSettings + "ATTR_JDF_LOGGING_ENABLED", "method:Unknown" };

            // Values are as the constructor left them. The unknown method: key gives a null value
            // instead of an error.
            Assert.Equal(new[] { "REM_TRUE", "REM_FALSE", null }, settings.GetSetting(keys).Select(s => s.Value));
            Assert.True(transformation.IsTransformationEnabled());
            Set(settings, keys[0], "REM_FALSE");
            Assert.Equal("REM_FALSE", settings.GetSetting(keys).First().Value);
            // Turning the setting off disables transformation even though script a is still
            // enabled.
            Assert.False(transformation.IsTransformationEnabled());
            // An attribute under the module's settings that the tree lacks throws
            // InvalidOperationException, on set as on get.
            Assert.Throws<InvalidOperationException>(() => Set(settings, cSettings + "ATTR_UNKNOWN", "REM_TRUE"));
            Assert.Throws<InvalidOperationException>(() => settings.GetSetting(new List<string>() { cSettings + "ATTR_UNKNOWN" }));
        }

        [Fact]
        public void LoggingSwitchDecidesWhatJdfLogHolds()
        {
            IJdfProcessorServer server = Start();
            ISettings settings = server.GetSettingsServer("settings");
            IJdfProcessorManagementSession management = server.RegisterManagementClient("management");
            IJdfProcessorLoggingSession logging = server.RegisterLoggingClient("logging");
            AddScripts(management, "quiet");
            // Logging is off from the constructor, so adding quiet writes no JDF log file at all.
            Assert.False(logging.GetEnabledJdfLogging());
            Assert.False(File.Exists(JdfLog));

            Set(settings, cSettings + "ATTR_JDF_LOGGING_ENABLED", "REM_TRUE");
            Assert.True(logging.GetEnabledJdfLogging());
            // Logged, since logging is now on. It turns transformation off, yet the management
            // calls that follow still work and are still logged.
            Set(settings, cSettings + "ATTR_JDF_TRANSFORMATION_ENABLED", "REM_FALSE");
            AddScripts(management, "loud");
            management.EnableTransformationScript(new List<string>() { "quiet" }, false);
            management.MoveTransformationScript("loud", MoveMethod.MOVE_TO_TOP);
            management.DeleteTransformationScript(new List<string>() { "quiet" });
            management.GetTransformationScriptList();

            string log = File.ReadAllText(JdfLog);
            Assert.Contains("JDF transformation enabled changed to REM_FALSE", log);
            // The two spaces after the colon are part of the expected text.
            Assert.Contains("Script name:  loud", log);
            Assert.Contains("script disabled. Current scripts list is below", log);
            Assert.Contains("loud move To top: Movement is done", log);
            Assert.Contains("script deleted. Current scripts list is below", log);

            // Once logging is off again, further changes leave the file byte for byte as it was.
            Set(settings, cSettings + "ATTR_JDF_LOGGING_ENABLED", "REM_FALSE");
            management.EnableTransformationScript(new List<string>() { "loud" }, false);
            management.GetTransformationScriptList();
            Assert.Equal(log, File.ReadAllText(JdfLog));
        }

        [Fact]
        public void JmfChannelComingUpReachesTheLogger()
        {
            ISettings settings = Start().GetSettingsServer("settings");
            // The stub sets the attribute on the JMF input channel resource and notifies that
            // resource's subscribers; it reads a label like COMM_UP_AND_RUNNING back through
            // CommStatusEnum. The new status is expected in JMFLog.trc.
            Set(settings, cJmfStatus, "COMM_UP_AND_RUNNING");
            Assert.Contains("JMF channel status COMM_UP_AND_RUNNING", File.ReadAllText(Path.Combine(mRoot, "Logs", "JMF", "JMFLog.trc")));
        }

        [Fact]
        public void LogFileZipHoldsTheJdfLog()
        {
            IJdfProcessorServer server = Start();
            IJdfProcessorLoggingSession logging = server.RegisterLoggingClient("logging");
            string zip = Path.Combine(mRoot, "logs.zip");
            Reply empty = new Reply();
            logging.CreateJmfJdfLogfile(empty, zip);
            // With no log written yet, the reply is Succeeded with an empty string, as opposed to
            // Failed, which would give null.
            Assert.Equal("", empty.Wait());

            Set(server.GetSettingsServer("settings"), cSettings + "ATTR_JDF_LOGGING_ENABLED", "REM_TRUE");
            AddScripts(server.RegisterManagementClient("management"), "a");
            Reply reply = new Reply();
            logging.CreateJmfJdfLogfile(reply, zip);
            Assert.Equal(zip, reply.Wait());
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                // Only the JDF log is archived, since no JMF log was written in this test.
                Assert.Equal("JDFLog.trc", archive.Entries.Single().FullName);
            }
        }
    }
}
