/*
 * Manages XSLT script files in a single folder: it copies scripts in, deletes them, resolves their
 * paths, lists the files and packs the folder into a zip. The folder path is a static field set by
 * the constructor, so the most recently constructed instance decides the folder for every instance
 * and for the static methods. Deleting and GetScriptPath both require the resolved path to stay
 * inside the folder. Zip export writes a temporary XML description into the folder, zips every
 * file there and then deletes the description.
 */
using Ionic.Zip;
using Ixvera.IFace.Jdfprocessori;
using Ixvera.Proglibs.Dus;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Ixvera.Ctlrsvc.JDFProcessor.Server
{
    public class ScriptManager
    {
        /// <summary>
        /// Appended to every script name to form its file name.
        /// </summary>
        private static string mFileExt = ".xslt";
        private static string mScriptsPath;
        /// <summary>
        /// Temporary description file that CreateScriptsZip writes into the scripts folder.
        /// </summary>
        private static string mIntermediateFileName = "ScriptDescription.xml";

        public ScriptManager(string scriptsPath)
        {
            mScriptsPath = scriptsPath;
        }

        public bool SaveScript(string scriptFileName)
        {
            bool result = false;

            // A failure to create the folder is only traced; the copy below then fails, and false
            // is returned.
            if (!Directory.Exists(mScriptsPath))
            {
                try
                {
                    Directory.CreateDirectory(mScriptsPath);
                }
                catch (Exception ex)
                {
                    Dus.Trace2($"Exception, when create directory {mScriptsPath}, {ex.ToString()}", Dus.cDusDomain);
                }
            }

            // Keeps the source's base name but forces the extension, so "C:\in\a.xml" becomes
            // "<scripts>\a.xslt".
            string dstFileName = Path.Combine(mScriptsPath, Path.GetFileNameWithoutExtension(scriptFileName) + mFileExt);

            // An existing script is never overwritten; the method returns false instead.
            if (!File.Exists(dstFileName))
            {
                try
                {
                    File.Copy(scriptFileName, dstFileName);
                    result = true;
                }
                catch (Exception ex)
                {
                    Dus.Trace2($"Exception, when copy file {ex.ToString()}", Dus.cDusDomain);
                }
            }
            else
            {
                Dus.Trace2(string.Format("Invalid file path {0}", scriptFileName), Dus.cDusDomain);

            }

            return result;
        }

        public bool DeleteScript(string scriptName)
        {
            bool result = false;
            try
            {
                // A name such as "..\x" resolves outside the folder and is rejected by the check
                // below.
                string scriptPath = Path.Combine(mScriptsPath, scriptName + mFileExt);
                if (!IsInsideScriptsFolder(scriptPath))
                {
                    Dus.Trace2(string.Format("Invalid file name {0}", scriptName), Dus.cDusDomain);
                    return false;
                }
                // File.Delete does not throw for a missing file, so true is returned even when
                // nothing was deleted.
                File.Delete(scriptPath);
                result = true;
            }
            catch (Exception ex)
            {
                Dus.Trace2(string.Format("Invalid file name {0}. Exception {1}", scriptName, ex.ToString()), Dus.cDusDomain);
            }
            return result;
        }

        private static bool IsInsideScriptsFolder(string path)
        {
            // An empty or null folder falls back to the current directory.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(mScriptsPath) ? "." : mScriptsPath);
            // With the trailing separator, a sibling folder such as "scripts2" cannot pass as
            // being inside "scripts".
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        public static string RetrieveScriptPath(string scriptName)
        {
            return Path.Combine(mScriptsPath, scriptName + mFileExt);
        }

        public string GetScriptPath(string scriptName)
        {
            string result = "";

            // An empty name, and a path that resolves outside the folder, both give "".
            if (scriptName.Length > 0)
            {
                string scriptPath = Path.Combine(mScriptsPath, scriptName + mFileExt);
                if (IsInsideScriptsFolder(scriptPath))
                {
                    result = scriptPath;
                }
            }
            return result;
        }

        public string[] RetrieveScriptsFromDisk()
        {
            try
            {
                // Returns the full paths of all files in the folder, not only .xslt files; a
                // missing folder or an error gives an empty array.
                if (Directory.Exists(mScriptsPath))
                    return Directory.GetFiles(mScriptsPath);
            }
            catch (Exception ex)
            {
                Dus.Trace2($"Exception {ex.ToString()}, when retrieve script files from disk", Dus.cDusDomain);
            }

            return new string[] { };
        }


        public static string CreateScriptsListWithStatus(List<IFace.Jdfprocessori.Script> scriptList)
        {
            string scripts = "";
            List<Ixvera.Ctlrsvc.JDFProcessor.Server.Script> jdfScripts = new List<Ixvera.Ctlrsvc.JDFProcessor.Server.Script>();

            foreach (var item in scriptList)
            {
                // Copies into the local Script type so that its XmlIgnore attributes drop size and
                // time from the XML.
                jdfScripts.Add(new Ixvera.Ctlrsvc.JDFProcessor.Server.Script() { ScriptId = item.ScriptId, Enabled = item.Enabled, ScriptSize = item.ScriptSize, ScriptTime = item.ScriptTime });
            }

            XmlSerializer serializer = new XmlSerializer(typeof(List<Ixvera.Ctlrsvc.JDFProcessor.Server.Script>), new XmlRootAttribute("Scripts"));

            // Utf8StringWriter makes the XML declaration say utf-8 rather than utf-16.
            using (Utf8StringWriter writer = new Utf8StringWriter())
            {
                serializer.Serialize(writer, jdfScripts);
                scripts = writer.ToString();
                Dus.Trace2($"Serialized scripts = {scripts}", Dus.cDusDomain);
            }

            return scripts;
        }

        private void SaveScriptsList(string archivePath, List<IFace.Jdfprocessori.Script> scriptList)
        {
            string archiveContent = CreateScriptsListWithStatus(scriptList);
            // Opened with append set to false, so any earlier description file is overwritten.
            StreamWriter sw = new StreamWriter(archivePath, false);
            sw.Write(archiveContent);
            sw.Close();
        }

        private void CleanIntermediateFile(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch (Exception ex)
            {
                Dus.Trace2($"Failed to delete {mIntermediateFileName} file. Exception ({ex})", Dus.cDusDomain); // no problem
            }
        }

        public string CreateScriptsZip(string outputZipFile, List<IFace.Jdfprocessori.Script> scriptList, out bool result)
        {
            result = true;
            string scriptsDescriptionPath = string.Empty;

            try
            {
                scriptsDescriptionPath = Path.Combine(mScriptsPath, mIntermediateFileName);

                SaveScriptsList(scriptsDescriptionPath, scriptList);

                using (ZipFile zipFile = new ZipFile())
                {
                    try
                    {
                        // Adds every file in the folder, including the just-written description,
                        // at the root of the archive.
                        zipFile.AddFiles(Directory.GetFiles(mScriptsPath), "");
                    }
                    catch (Exception ex)
                    {
                        Dus.Trace2($"Failed to add files to zip ({ex})", Dus.cDusDomain);
                        CleanIntermediateFile(scriptsDescriptionPath);
                        result = false;
                        // When adding files fails, the description is removed and an empty path is
                        // returned with result false.
                        return string.Empty;
                    }

                    zipFile.Save(outputZipFile);

                    CleanIntermediateFile(scriptsDescriptionPath);
                }

                result = true;
                return outputZipFile;
            }
            catch (Exception ex)
            {
                // Catches failures from writing the description and from saving the zip.
                Dus.Trace2($"Exception {ex}, when try to enumerate script", Dus.cDusDomain);
                CleanIntermediateFile(scriptsDescriptionPath);
                result = false;
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// StringWriter reports UTF-16 by default; overriding Encoding changes the encoding that
    /// XmlSerializer declares.
    /// </summary>
    public class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
}
