/*
 * Writes the JDF processor's trace log through a Logging instance and packs its log files into a
 * zip. Every write method first checks whether logging is enabled, then builds a list of lines
 * that one WriteLogToDisk call appends, framed by 120-character star or dash separator lines with
 * optional centred titles. Lines added by AddStringToLogInfo are buffered in mHeader and only
 * written ahead of the next ticket logged by WriteTransformationInfo. Script changes are logged
 * together with the current script list rendered by ScriptManager, and CreateJDFLogZip collects
 * files from the log folder's subdirectories into an archive at a path the caller gives.
 */
using Ionic.Zip;
using Ixvera.IFace.AO;
using Ixvera.IFace.Jdfprocessori;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.JDFJMFLogger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Ixvera.Ctlrsvc.JDFProcessor.Server
{
    public class JDFLogging : IDisposable
    {        
        /// <summary>
        /// Buffered timestamped lines waiting for the next WriteTicket; they are written once and
        /// then cleared.
        /// </summary>
        private List<string> mHeader;
        private Logging mLogger;
        private readonly string mJDFTransformationLogFileName = "JDFLog.trc";
        private readonly int mSeparatorLength = 120;
        private readonly string mEmptyFiller = "   ";
        private readonly char mSemiSeparatorFiller = '-';
        /// <summary>
        /// Display text for four MoveMethod values; any other value makes LogMovedScript throw
        /// KeyNotFoundException.
        /// </summary>
        private static Dictionary<MoveMethod, string> mMoveMethod = new Dictionary<MoveMethod, string>()
        {
            { MoveMethod.MOVE_DOWN, "Down"}, { MoveMethod.MOVE_TO_BOTTOM, "To bottom" },
            { MoveMethod.MOVE_TO_TOP, "To top" }, { MoveMethod.MOVE_UP, "Up" }
        };
        private static Dictionary<bool, string> mMovementEffective = new Dictionary<bool, string>()
        {
          { true, "done"}, { false, "not done" }
        };


        private readonly string mTicketSeparator = "ticket";
        private readonly string mInputTicket = "input ticket";
        private readonly string mScriptExceptionSeparator = "script, on which transformation exception was thrown";
        private readonly string mScriptErrorSeparator = "error, when import script";
        private readonly string mScriptAddedSeparator = "script added";
        private readonly string mScriptDeletedSeparator = "script deleted";
        private readonly string mScriptEnabledSeparator = "script enabled";
        private readonly string mScriptDisabledSeparator = "script disabled";
        private readonly string mScriptMovedSeparator = "script moved";
        /// <summary>
        /// Directory that CreateJDFLogZip creates if it is missing; the archive itself goes to the
        /// caller's path.
        /// </summary>
        private string mTempZipPath;

        public JDFLogging(Inner<PersistClient> persistClient)
        {
            // The initial enabled flag comes from the persist client, and mLogger is subscribed to
            // that client's notifications.
            mLogger = new Logging("JDF", mJDFTransformationLogFileName, persistClient.Value.GetJdfLoggingEnabled());
            mHeader = new List<string>();
            persistClient.Value.SubscribeNotification(mLogger);
            try
            {
                // GetEnvironmentVariable returns null when OCETEMP is unset, and the check below
                // maps that case, like the exception case, to c:\temp\.
                mTempZipPath = System.Environment.GetEnvironmentVariable("OCETEMP");                
            }
            catch (Exception ex)
            {
                Dus.Trace2(string.Format("Exception {0}, when try to retrieve Environment Variable \"OCETEMP\"",
                    ex.ToString()));
                mTempZipPath = @"c:\temp\";
            }
            if (mTempZipPath == null)
            {
                mTempZipPath = @"c:\temp\";
            }

        }

        public Logging GetLogger()
        {
            return mLogger; 
        }

         /// <summary>
         /// Same setup without a persist client: the caller fixes the enabled flag and no
         /// notifications are subscribed here. The finally block applies the c:\temp\ fallback both
         /// when the variable is unset and when reading it throws.
         /// </summary>
         public JDFLogging(bool JDFLoggingEnabled)
        {
            mLogger = new Logging("JDF", mJDFTransformationLogFileName, JDFLoggingEnabled);
            mHeader = new List<string>();
            try
            {
                mTempZipPath = System.Environment.GetEnvironmentVariable("OCETEMP");
            }
            catch (Exception ex)
            {
                Dus.Trace2(string.Format("Exception {0}, when try to retrieve Environment Variable \"OCETEMP\"",
                    ex.ToString()));
            }
            finally
            {                
                if (mTempZipPath == null)
                {
                    mTempZipPath = @"c:\temp\";
                }
            }
        }

        /// <summary>
        /// Returns a line of mSeparatorLength fillers, or the text centred between two filler runs
        /// with three spaces on each side. For "script disabled" (15 chars): (120 - 15) / 2 - 3 =
        /// 49, giving 49 + 3 + 15 + 3 + 49 = 119 chars, and PadRight adds one filler to reach 120.
        /// Text longer than 114 chars makes the run length negative, and the string constructor
        /// throws.
        /// </summary>
        private string CreateSeparator(string text = "", char filler = '*')
        {
            string separator = new string(filler, mSeparatorLength);

            if(text.Length > 0)
            {
                int length = (mSeparatorLength - text.Length) / 2 - mEmptyFiller.Length;
                string semiSeparator = new string(filler, length);                
                separator = semiSeparator + mEmptyFiller + text + mEmptyFiller + semiSeparator;
                separator = separator.PadRight(mSeparatorLength, filler);
            }
            return separator;
        }

        private string CreateSemiSeparator()
        {            
            return CreateSeparator("",mSemiSeparatorFiller);
        }

        public void AddStringToLogInfo(string logInfo)
        {
            // Empty strings are skipped, and nothing is buffered while logging is disabled.
            if (logInfo.Length > 0 && mLogger.GetLoggingEnabled())
            {
                mHeader.Add(mLogger.GetTimeStamp() + logInfo);
            }
        }

        private void WriteTicket(string contents, string separator)
        {
            if (mLogger.GetLoggingEnabled())
            {
                List<string> log = new List<string>();
                // Buffered header lines are emitted first under a star line and then cleared, so
                // each one is written only once.
                if (mHeader.Count > 0)
                {
                    log.Add(CreateSeparator("", '*'));
                    foreach (string str in mHeader)
                    {
                        log.Add(str);
                    }
                    mHeader.Clear();
                }
                log.Add(separator);                
                // The ticket must be well-formed XML, because XDocument.Parse throws otherwise;
                // ToString writes it out indented.
                XDocument doc = XDocument.Parse(contents);
                log.Add(doc.ToString());
                mLogger.WriteLogToDisk(log);
            }
        }

        public void WriteStringWith1SeparatorToLog(string message)
        {
            if (mLogger.GetLoggingEnabled())
            {
                List <string> log = new List<string>();                
                log.Add(CreateSeparator("", '*'));
                log.Add(mLogger.GetTimeStamp() + " " + message);
                mLogger.WriteLogToDisk(log);
            }
        }
        public void WriteStringToLog(string message)
        {
            if (mLogger.GetLoggingEnabled())
            {
                List<string> log = new List<string>();               
                log.Add(message);
                mLogger.WriteLogToDisk(log);
            }
        }

        public void WriteStringWithSeparatorToLog(string message)
        {
            if (mLogger.GetLoggingEnabled())
            {
                List<string> log = new List<string>();                
                log.Add(CreateSemiSeparator());
                log.Add(message);
                log.Add(CreateSemiSeparator());                
                mLogger.WriteLogToDisk(log);
            }
        }


        /// <summary>
        /// Reads the ticket file and logs it under a "ticket" or "input ticket" title; read or
        /// parse failures are only traced.
        /// </summary>
        public void WriteTransformationInfo(string ticketFileName, bool isInputTicket = false)
        {
            if (mLogger.GetLoggingEnabled())
            {

                try
                {
                    string ticketInfo = File.ReadAllText(ticketFileName);
                    if (isInputTicket == false)
                    {
                        WriteTicket(ticketInfo,
                            CreateSeparator(mTicketSeparator, '*'));
                    }
                    else
                    {
                        WriteTicket(ticketInfo,
                            CreateSeparator(mInputTicket, '*'));
                    }
                }
                catch (Exception ex)
                {
                    Dus.Trace2(string.Format("Exception {0} during LogTicket from file name = {1}",
                        ex.ToString(), ticketFileName));
                }
            }
        }

        /// <summary>
        /// Outcomes: with no log files, "" is returned and result is true. A failure listing the
        /// subdirectories also returns "" with result true. A failure adding files or saving
        /// returns "" with result false. A failure creating the temp directory skips the zip and is
        /// traced, returning "" with result true. Only a saved zip returns its path.
        /// </summary>
        internal string CreateJDFLogZip(string filepath, out bool result)
        {
            result = true;
            string archivePath = mLogger.RetrieveLogFolder();
            Dus.Trace2(string.Format("archivePath for scripts file = {0}", archivePath));
            string archiveName = "";
            try
            {
                if (Directory.Exists(mTempZipPath) == false)
                {
                    Directory.CreateDirectory(mTempZipPath);
                }
                          
                try
                {
                    archiveName = filepath;
                    List<String> fileNames = new List<string>();
                    using (ZipFile zip = new ZipFile())
                    {
                        try
                        {
                            // Only files directly inside the log folder's immediate subdirectories
                            // are collected, not files in the log folder itself or in deeper
                            // levels.
                            foreach (string directory in Directory.GetDirectories(archivePath))
                            {
                                foreach (string file in Directory.GetFiles(directory))
                                {
                                    fileNames.Add(file);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Dus.Trace2(string.Format("Exception {0}. No log files/folders found ", ex.ToString()));
                            return "";
                        }
                        try
                        {
                            if (fileNames.Count != 0)
                            {
                                // The empty directory path places every file at the root of the
                                // archive, without its subdirectory.
                                zip.AddFiles(fileNames.ToArray(), "");
                                zip.Save(archiveName);
                            }
                            else
                            {
                                archiveName = "";
                            }
                        }
                        catch (Exception ex)
                        {
                            Dus.Trace2(string.Format("Exception {0}. Failed to add files to zip ", ex.ToString()));
                            result = false;
                            archiveName = "";
                        }
                    }
                }
                catch (Exception ex)
                {
                    archiveName = "";
                    result = false;
                    Dus.Trace2(string.Format("Exception {0}, when try to enumerate scrip",
                        ex.ToString()));
                }
            }
            catch (Exception ex)
            {
                Dus.Trace2(string.Format("Exception {0}, when try to create missing folder {1} ",
                    ex.ToString(),mTempZipPath));
            }

            Dus.Trace2(string.Format("archive file = {0}, result {1}", archiveName, result.ToString()));
            return archiveName;
            
        }

        /// <summary>
        /// Logs a star line, a titled separator, the timestamped script name and, when one is
        /// present, the error text.
        /// </summary>
        internal void WriteScriptErrorInfo(string scriptName, string error)
        {
            if(mLogger.GetLoggingEnabled())
            {                
                List<string> log = new List<string>();
                log.Add(CreateSeparator("", '*'));
                log.Add(CreateSeparator(mScriptErrorSeparator, '*'));

                log.Add(mLogger.GetTimeStamp() + scriptName);                
                if(error.Length > 0)
                {
                    log.Add("Error: " + error);
                }
                mLogger.WriteLogToDisk(log);
            }            
        }

        /// <summary>
        /// Writes several separate appends: a star line with the timestamped script name, the error
        /// under a dash line, the script file's contents under a titled separator, an "Invalid
        /// output ticket" marker, and the raw text of the ticket at ticketPath. A failed ticket
        /// read is only traced.
        /// </summary>
        public void WriteScriptWithException(string scriptName,string ticketPath, string error)
        {
            if(mLogger.GetLoggingEnabled())
            {

                List<string> log = new List<string>();
                log.Add(CreateSeparator("", '*'));
                // scriptName is a file path here: only its base name appears in this line, while
                // WriteScriptInfoToDisk reads the whole file.
                log.Add(mLogger.GetTimeStamp() + " Exception in the script " 
                    + Path.GetFileNameWithoutExtension(scriptName));
                log.Add(CreateSemiSeparator());
                log.Add(error);
                mLogger.WriteLogToDisk(log);
                WriteScriptInfoToDisk(scriptName,
                    CreateSeparator(mScriptExceptionSeparator, '*'));
                WriteStringWith1SeparatorToLog("Invalid output ticket");
                WriteStringToLog(CreateSemiSeparator());
                try
                {
                    // Written as raw text, unlike in WriteTicket, so a ticket that is not valid
                    // XML is still logged.
                    string ticketInfo = File.ReadAllText(ticketPath);
                    WriteStringToLog(ticketInfo);
                }
                catch(Exception ex)
                {
                    Dus.Trace2(
                        string.Format("Exception {0}, when read ticket from path {1}", 
                        ex.ToString(), ticketPath));
                }         
           }
        }

        internal void WriteScriptInfo(string scriptPath, string scriptName)
        {
            if(mLogger.GetLoggingEnabled())
            {
                // The separator argument carries the timestamped name, a newline and the "script
                // added" title, so all of these appear above the script's lines.
                WriteScriptInfoToDisk(scriptPath, mLogger.GetTimeStamp()
                   + " Script name:  " + scriptName + "\n" + CreateSeparator(mScriptAddedSeparator, '*'));
            }
        }

        /// <summary>
        /// When scriptName is empty, the star line and the name line are left out, and a non-empty
        /// header is followed by ". " before the list title. When scripts exist, the title and the
        /// list are written by two separate WriteLogToDisk calls.
        /// </summary>
        private void LogScriptHeader(string scriptName, string header, List<IFace.Jdfprocessori.Script> scripts, 
            string description, string additionalDescription = "")
        {
            if(mLogger.GetLoggingEnabled())
            {
                List<string> log = new List<string>();
                if(scriptName.Length > 0)
                {                    
                   log.Add(CreateSeparator("", '*'));
                   log.Add(mLogger.GetTimeStamp() + description + scriptName + additionalDescription);
                }
                string localHeader = header;
                if (header.Length > 0)
                {
                    localHeader += ". ";
                }
                if (scripts.Count > 0)
                {
                    log.Add(CreateSeparator(localHeader + "Current scripts list is below", '*'));
                    mLogger.WriteLogToDisk(log);
                    mLogger.WriteLogToDisk(new List<string>() { ScriptManager.CreateScriptsListWithStatus(scripts) });
                }
                else
                {
                    log.Add(CreateSeparator(localHeader + "Current scripts list is empty", '*'));
                    mLogger.WriteLogToDisk(log);
                }
            }
        }

        public void LogDeletedScript(string scriptName, List<IFace.Jdfprocessori.Script> scripts)
        {
            LogScriptHeader(scriptName, mScriptDeletedSeparator, scripts, " Script name:  ");
        }

        public void LogAddedScript(List<IFace.Jdfprocessori.Script> scripts)
        {
            // An empty name and header leave only the "Current scripts list" title and the list
            // itself.
            LogScriptHeader("", "", scripts, " Script name:  ");
        }

        public void LogEnabledScripts(List<string> scriptNames, List<IFace.Jdfprocessori.Script> scripts)
        {

            LogScriptHeader(CreateStringFromList(scriptNames), mScriptEnabledSeparator, scripts, 
                " Scripts name:  ");
        }

        /// <summary>
        /// Appends a space after each name, e.g. {"a", "b"} gives "a b ". An empty list gives "",
        /// so LogScriptHeader omits the name line.
        /// </summary>
        private string CreateStringFromList(List<string> scriptNames)
        {
            string result = "";

            foreach (var item in scriptNames)
            {
                result = result + item + " ";
            }
            return result;
        }

        public void LogDisabledScripts(List<string> scriptNames, List<IFace.Jdfprocessori.Script> scripts)
        {
            LogScriptHeader(CreateStringFromList(scriptNames), mScriptDisabledSeparator, scripts,
                " Script name:  ");
        }

        internal void LogMovedScript(string scriptId, MoveMethod method, List<IFace.Jdfprocessori.Script> scriptsList,
            bool isMoveEffective)
        {
            // For example, a MOVE_UP that changed the list gives the suffix " move Up: Movement is
            // done".
            LogScriptHeader(scriptId, mScriptMovedSeparator, scriptsList, 
                " Script name:  ", " move " + mMoveMethod[method] + ": Movement is " + mMovementEffective[isMoveEffective]);
        }

        private void WriteScriptInfoToDisk(string scriptName, string separator)
        {
            try
            {
                // Nothing is logged for an empty script file, and read errors are only traced.
                List<string> log = new List<string>(File.ReadAllLines(scriptName));
                if (log.Count > 0)
                {
                    List<string> list = new List<string>();
                    list.Add(CreateSeparator("", '*'));
                    list.Add(separator);
                    foreach (var item in log)
                    {
                        list.Add(item);
                    }
                    mLogger.WriteLogToDisk(list);
                }
            }
            catch (Exception ex)
            {
                Dus.Trace2(string.Format("Exception, when write script info: {0}", ex.ToString()));
            }
        }

        public void Dispose()
        {
            // Disposing only appends a timestamped termination line under a star separator.
            WriteStringWith1SeparatorToLog("Terminate JDF logger");
        }
    }

}
