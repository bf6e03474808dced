// Stand-in for the product's JDF/JMF logger library (Ixvera.Proglibs.JDFJMFLogger): appends log lines to
// files in <OCEROOT>/Logs/<name>/, while the logger is enabled by the settings.
using System;
using System.Collections.Generic;
using System.IO;
using Ixvera.ctlrsvc.Persist.Types;

namespace Ixvera.Proglibs.JDFJMFLogger
{
    public class Logging
    {
        private static readonly object mFileLock = new object();
        private readonly string mName;
        private readonly string mFileName;
        private bool mEnabled;

        public Logging(string name, string fileName, bool enabled)
        {
            mName = name;
            mFileName = fileName;
            mEnabled = enabled;
        }

        public bool GetLoggingEnabled()
        {
            return mEnabled;
        }

        public string GetTimeStamp()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ");
        }

        public string RetrieveLogFolder()
        {
            return Path.Combine(Environment.GetEnvironmentVariable("OCEROOT") ?? ".", "Logs");
        }

        public void WriteLogToDisk(List<string> lines)
        {
            string folder = Path.Combine(RetrieveLogFolder(), mName);
            lock (mFileLock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllLines(Path.Combine(folder, mFileName), lines);
            }
        }

        /// <summary>
        /// REM_TRUE turns the logger on, REM_FALSE off.
        /// </summary>
        public void JDFLoggingStatusChanged(string value)
        {
            if (value == RemBoolEnum.REM_TRUE.ToString() || value == RemBoolEnum.REM_FALSE.ToString())
            {
                mEnabled = value == RemBoolEnum.REM_TRUE.ToString();
            }
        }

        public void JDFTransformationStatusChanged(string value)
        {
            WriteLogToDisk(new List<string>() { GetTimeStamp() + "JDF transformation enabled changed to " + value });
        }

        public static void JMFLoggingStatusChanged(int status)
        {
            Logging jmfLogger = new Logging("JMF", "JMFLog.trc", true);
            jmfLogger.WriteLogToDisk(new List<string>() { jmfLogger.GetTimeStamp() + "JMF channel status " + (CommStatusEnum)status });
        }
    }
}
