/*
 * Copies a JDF ticket from the file manager into a new working folder, runs a chain of compiled
 * XSLT stylesheets over it, and copies the final result back over the original ticket file. Public
 * calls made off the session active object schedule themselves onto it and block until they have a
 * result. There the enabled state and the stylesheet and script lists are read once, and the
 * transformation is queued on this session's own worker active object, which reports back through
 * the done notification. Working-folder and file-name values live in fields: SaveTicketLocally
 * fills them in first, and TransformTicket then names its output files from them.
 */
using System;
using System.Collections.Generic;
using System.Xml.Xsl;
using System.IO;
using System.Xml.XPath;
using System.Xml.Linq;
using Ixvera.IFace.Filemanageri;
using Ixvera.IFace.AO;
using Ixvera.IFace.Jdfprocessori;
using Ixvera.Proglibs.Dus;
using System.Xml;
using System.Threading.Tasks;

namespace Ixvera.Ctlrsvc.JDFProcessor.Server {

    public class TransformationSession : IJdfProcessorTransformationSession, IDisposable {
        private readonly IActiveObject mSessionAO;
        /// <summary>
        /// Owned by this session. TransformTicket and the Dispose call from Unregister run on it,
        /// apart from the session active object.
        /// </summary>
        private readonly IActiveObject mWorkerAO = ActiveObjectFactory.CreateActiveObject();
        private string mClientName;
        private Inner<XsltStoreClient> mXsltPersistentStore;
        private Inner<ManagementSession> mManagementSession;
        private Inner<string> mInputTicketFileName;
        private Inner<string> mWorkingFolder;
        private Inner<string> mWorkingFileName;
        private Inner<string> mWorkingFileExt;
        private FileManagerClient mFileManager;
        private IFileManagerFile mFileManagerFile;
        private readonly string mWorkingFolderBase;
        private JDFLogging mJDFLogger;

        public TransformationSession(IActiveObject sessionAO,
                                     string clientSessionName,
                                     Inner<XsltStoreClient> xsltPersistentStore,
                                     FileManagerClient fileManager,
                                     Inner<ManagementSession> managementSession,
                                     string workingFolderBase,
                                     JDFLogging JDFLogger) {

            mSessionAO = sessionAO;
            mXsltPersistentStore = xsltPersistentStore;
            mFileManager = fileManager;
            mManagementSession = managementSession;
            mClientName = clientSessionName;
            // The per-ticket name and folder values are created through the worker active object,
            // because the worker-side steps SaveTicketLocally and TransformTicket are the ones
            // that read and write them.
            mInputTicketFileName = mWorkerAO.CreateInner("");
            mWorkingFolderBase = workingFolderBase;
            mWorkingFolder = mWorkerAO.CreateInner("");
            mWorkingFileName = mWorkerAO.CreateInner("");
            mWorkingFileExt = mWorkerAO.CreateInner("");
            mJDFLogger = JDFLogger;
        }

        /// <summary>
        /// To determine if JDF ticket transformation enabled.
        /// </summary>
        /// <returns>True if JDF ticket transformation enabled</returns>
        public bool IsTransformationEnabled() {
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            // When already running on the session active object it answers directly. Otherwise it
            // schedules the same call there and blocks on Task.Result until that call sets the
            // value.
            if (mSessionAO.IsScheduled) {
                completion.SetResult(mManagementSession.Value.IsTransformationEnabled());
            }
            else {
                mSessionAO.Schedule(() => {
                    completion.SetResult(IsTransformationEnabled());
                });
            }
            return completion.Task.Result;
        }

        /// <summary>
        /// Returns an empty string when there is no file manager or no file for this id. The file
        /// stays open in mFileManagerFile until SaveTicketLocally ends.
        /// </summary>
        private string RetrieveTicketFileName(int fileId) {
            string ticketFilename = "";
            mFileManagerFile = mFileManager?.GetFile(fileId);
            mFileManagerFile?.Open(OpenMode.READ, out ticketFilename);
            return ticketFilename;
        }
        private bool CreateWorkingFolder() {
            bool workingFolderCreated = false;
            // Each call makes a new GUID-named subfolder, so a ticket's intermediate files never
            // mix with those of earlier tickets under the same base. The path is stored before the
            // folder is created so that later steps and CleanFolder can use it.
            mWorkingFolder.Value = Path.Combine(mWorkingFolderBase, Guid.NewGuid().ToString());
            try {
                // Returns false if the folder already exists or if creating it throws; the
                // exception is only traced.
                if (!Directory.Exists(mWorkingFolder.Value)) {
                    Directory.CreateDirectory(mWorkingFolder.Value);
                    workingFolderCreated = true;
                }
            }
            catch (Exception e) {
                Dus.Trace2("Exception " + e.ToString() + ", when create directory " + mWorkingFolder.Value);
            }
            return workingFolderCreated;
        }
        private bool RetrieveInputFileName(int fileId) {
            mInputTicketFileName.Value = RetrieveTicketFileName(fileId);

            try {
                // For an input path ending in first.jdf this gives the extension .jdf and the base
                // name first, which later build first_0.jdf, first_1.jdf and so on. An empty file
                // name gives an empty base name, so the method returns false.
                mWorkingFileExt.Value = Path.GetExtension(mInputTicketFileName.Value);
                mWorkingFileName.Value = Path.GetFileNameWithoutExtension(mInputTicketFileName.Value);
            }
            catch (Exception e) {
                // A path that the Path methods reject also ends as an empty base name, so the
                // caller treats it like a missing file.
                mWorkingFileName.Value = "";
                Dus.Trace2("Exception " + e.ToString());
            }
            return mWorkingFileName.Value.Length > 0;
        }
        private string SaveTicketLocally(int fileId) {
            string workingFileLocation = "";
            mWorkingFolder.Value = "";
            mWorkingFileName.Value = "";
            try {
                // The checks short-circuit in order: the folder is made first, then the ticket is
                // opened and named, then parsed as XML. Any false stops the chain and leaves an
                // empty return, which TransformTicket treats as nothing to transform.
                if (CreateWorkingFolder() &&
                    RetrieveInputFileName(fileId) &&
                    ValidateInputTicket(mInputTicketFileName.Value)) {
                    // (e.g. first_0.jdf)
                    workingFileLocation = Path.Combine(mWorkingFolder.Value,
                                                        mWorkingFileName.Value + "_0" + mWorkingFileExt.Value);

                    try {
                        // No overwrite is needed because the target sits in a folder created
                        // moments ago. The file-manager file is closed only after a successful
                        // copy; on failure it is left to the finally block.
                        File.Copy(mInputTicketFileName.Value, workingFileLocation);
                        mFileManagerFile?.Close();
                        mJDFLogger?.WriteTransformationInfo(workingFileLocation, true);
                        Dus.Trace2("Saved input ticket locally to " +
                                   workingFileLocation);
                    }
                    catch (Exception e) {
                        Dus.Trace2("Exception " +
                                   e.ToString() +
                                   ", when try to copy file from " +
                                   mInputTicketFileName.Value +
                                   " to " +
                                   workingFileLocation);
                        workingFileLocation = "";
                    }
                }
            }
            catch (Exception e) {
                // Catches what the inner steps let through, such as a read error from
                // ValidateInputTicket, which handles only XmlException; the method then returns an
                // empty path.
                Dus.Trace2("Exception during SaveTicketLocally. " + e.ToString());
            }
            finally {
                // Also releases a ticket that failed validation or the copy.
                mFileManagerFile?.Dispose();
            }

            return workingFileLocation;
        }

        private bool ValidateInputTicket(string fileName) {
            bool ticketIsValid = true;
            try {
                // Parses the whole ticket only to check that it is well-formed XML, and discards
                // the parsed document.
                XDocument.Load(fileName);
            }
            catch (XmlException e) {
                ticketIsValid = false;
                Dus.Trace2("Input ticket is invalid. Exception " + e.ToString());
            }
            return ticketIsValid;
        }

        /// <summary>
        /// Transform JDF ticket.
        /// </summary>
        public bool TransformTicketAsynchronous(int fileId, string logId, ITransformationDoneNotification onDone) {
            var completion = new TaskCompletionSource<bool>();
            // On the session active object the work is only queued on the worker, so this branch
            // returns without waiting for the transformation.
            if (mSessionAO.IsScheduled) {
                Dus.Trace2("Transform requested by session '" +
                           mClientName + "'");

                bool enabled = false;

                if (IsTransformationEnabled()) {
                    enabled = true;
                    // Get once (from Manager)
                    // so xslts changes from XsltEditor will apply only to next jdf ticket
                    var enabledXslts = mManagementSession.Value.GetEnabledXslts();
                    var enabledScriptList = mManagementSession.Value.GetEnabledTransformationScriptList();

                    mWorkerAO.Schedule(() => {
                        TransformTicket(fileId, enabledXslts, logId, onDone, enabledScriptList);
                    });
                    Dus.Trace2("Transform requested by session '" +
                               mClientName + "' scheduled");
                }
                // The result says only whether transformation was enabled and queued. The outcome
                // of the transformation itself is reported later through the log and onDone.
                completion.SetResult(enabled);
            }
            else {
                // This is the same marshalling as IsTransformationEnabled: the call reschedules
                // itself on the session active object and blocks the caller on Task.Result.
                mSessionAO.Schedule(() => {
                    completion.SetResult(TransformTicketAsynchronous(fileId, logId, onDone));
                });
            }

            return completion.Task.Result;
        }
        /// <summary>
        /// Runs on the worker active object. enabledXslts and enabledScriptList are used as
        /// parallel lists: the script at position i supplies the id that is logged for the
        /// stylesheet at position i.
        /// </summary>
        private void TransformTicket(int fileId,
                                     List<XslCompiledTransform> enabledXslts,
                                     string logId,
                                     ITransformationDoneNotification onDone,
                                     List<IFace.Jdfprocessori.Script> enabledScriptList) {

            Dus.Trace2("Transform requested by session '" + mClientName + "' started");

            // currentIndex is both the 1-based number in each output file name and, minus one, the
            // index into enabledScriptList. After the loop it is one more than the number of
            // outputs that were reloaded.
            int currentIndex = 1;
            bool transformError = false;

            mJDFLogger?.AddStringToLogInfo("Document ID = " + logId);

            string workingFileLocation = SaveTicketLocally(fileId);

            // An empty location means the save failed. Nothing is transformed, transformError
            // stays false, and onDone is still called.
            if (workingFileLocation.Length > 0) {
                XPathDocument srcDoc = new XPathDocument(workingFileLocation);
                XPathNavigator srcDocNav = srcDoc.CreateNavigator();
                // These prefix bindings serve only the XPath query below.
                XmlNamespaceManager srcDocNavNsMgr = new XmlNamespaceManager(srcDocNav.NameTable);
                srcDocNavNsMgr.AddNamespace("jdf", "http://www.CIP4.org/JDFSchema_1_1");
                srcDocNavNsMgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                srcDocNavNsMgr.AddNamespace("ixvera", "http://www.ixvera.com/JDF_Extension/1_00");

                // Looks for a Comment element directly under the root JDF element whose Name
                // attribute matches the query and whose text is exactly disabled. If one exists,
                // no stylesheet runs, the working folder is deleted and the input ticket is left
                // as it is; the log calls this case a measurement chart.
                XPathNavigator measurementChartDetectorNav =
                    srcDocNav.SelectSingleNode(
                        "/jdf:JDF/jdf:Comment[@Name='ixvera:ColorManagement' and text()='disabled']",
                        srcDocNavNsMgr);
                if (measurementChartDetectorNav == null) {
                    string outputTicketFilename = "";
                    string currentScriptId = "";
                    string errorDescription = "";

                    foreach (XslCompiledTransform xslt in enabledXslts) {
                        try {
                            // If enabledScriptList is shorter than enabledXslts, this line throws,
                            // and the general catch below turns that into a transform error.
                            currentScriptId = enabledScriptList[currentIndex - 1].ScriptId;
                            mJDFLogger?.WriteStringWith1SeparatorToLog("Apply script " + currentScriptId);

                            // With base name first and extension .jdf, the first stylesheet writes
                            // first_1.jdf and the second writes first_2.jdf, beside the saved
                            // first_0.jdf.
                            outputTicketFilename =
                                Path.Combine(mWorkingFolder.Value,
                                             mWorkingFileName.Value + "_" + currentIndex.ToString() + mWorkingFileExt.Value);
                            using (FileStream fsOutput =
                                    new FileStream(outputTicketFilename,
                                                   FileMode.Create)) {
                                // FileMode.Create truncates any existing file, and the using block
                                // closes the stream before the output is read back.
                                xslt.Transform(srcDoc, null, fsOutput);
                            }

                            // Set only after the write completes, so after a failed stylesheet it
                            // still points at the last good file.
                            workingFileLocation = outputTicketFilename;

                        }
                        catch (XsltException e) {
                            transformError = true;
                            errorDescription = "XSLTException " + e.ToString() + " during transformation";
                            Dus.Trace2(errorDescription);
                        }
                        catch (Exception e) {
                            transformError = true;
                            errorDescription = "Exception " + e.ToString() + "during transformation";
                            Dus.Trace2(errorDescription);
                        }

                        try {
                            // Reloading the output makes it the input of the next stylesheet and
                            // checks that it parses as XML. This step also runs after a failed
                            // transform, where it reloads the previous file; the error flag set
                            // above still stops the loop.
                            srcDoc = new XPathDocument(workingFileLocation);
                            mJDFLogger?.WriteTransformationInfo(outputTicketFilename, false);
                            currentIndex++;
                        }
                        catch (Exception e) {
                            transformError = true;
                            errorDescription = "XML Exception " + e.ToString() + " during validation of the transformed ticket";
                            Dus.Trace2(errorDescription);
                        }

                        // The first error logs the script's path and the output file name, then
                        // breaks out, so no later stylesheet runs.
                        if (transformError == true) {
                            mJDFLogger?.WriteScriptWithException(ScriptManager.RetrieveScriptPath(currentScriptId),
                                                                 outputTicketFilename,
                                                                 errorDescription);
                            break;
                        }
                    } // for

                    // For example, with three stylesheets that all succeed, currentIndex ends at 4
                    // and first_3.jdf overwrites the original ticket path. With no stylesheets
                    // enabled, currentIndex stays 1 and the original file is not touched.
                    if ((currentIndex > 1) && (transformError == false)) {
                        // At least one Xslt was applied, and no errors
                        // Copy last file to its original ticket filename

                        try {
                            // Overwrite is true because the destination is the file-manager ticket
                            // that was read at the start.
                            File.Copy(outputTicketFilename,
                                      mInputTicketFileName.Value,
                                      true);
                        }
                        catch (Exception e) {
                            // This sets errorDescription but not transformError, so the working
                            // folder is kept while the final log still reports completion without
                            // error.
                            errorDescription = e.ToString();
                            mJDFLogger?.WriteStringWithSeparatorToLog("Exception " + errorDescription + ", when copy resulting ticket");
                            Dus.Trace2("Exception " + errorDescription + " during File.Copy");
                        }
                    }

                    // Any recorded error keeps the working folder with its numbered files.
                    // Otherwise the folder is deleted recursively.
                    if (errorDescription.Length == 0)
                        CleanFolder(mWorkingFolder.Value);
                }
                else {
                    mJDFLogger?.WriteStringWithSeparatorToLog("Transformation not performed because measurement chart detected");
                    Dus.Trace2("Transformation not performed because measurement chart detected");
                    CleanFolder(mWorkingFolder.Value);
                }
            }
            Dus.Trace2("Transform requested by session '" + mClientName + "' completed");
            if (transformError == false) {
                mJDFLogger?.WriteStringWithSeparatorToLog("Transform requested by session " + mClientName + " is completed");
                Dus.Trace2("Transform requested by session " + mClientName + " is completed");
            }
            else {
                Dus.Trace2("Transform requested by session " + mClientName + " is completed with error");
                Dus.Trace2("WARNING! In case of the error transfomations are not applied and input ticket is not changed.");
                mJDFLogger?.WriteStringWithSeparatorToLog("Transform requested by session " +
                                                          mClientName + " is completed with error.\nAttention! In case of the error transfomations are not applied and input ticket is not changed.");
            }

            // onDone is notified on every path, including a failed save and a skipped ticket.
            if (onDone != null)
                onDone.TransformationDone();
        }
        /// <summary>
        /// Deletes the folder and everything in it. A missing folder is ignored, and delete errors
        /// are only traced, so callers never see an exception.
        /// </summary>
        public static void CleanFolder(string folder) {
            try {
                if (Directory.Exists(folder)) {
                    Dus.Trace2("Clean [" + folder + "]");
                    DirectoryInfo directoryInfo = new DirectoryInfo(folder);
                    directoryInfo.Delete(true);
                }
            }
            catch (Exception e) {
                Dus.Trace2("Exception " + e.ToString() + ", when try to delete folder [" + folder + "]");
            }
        }

        public void Unregister() {
            // Unlike the other public calls this one does not wait. Off the worker it queues
            // itself there and returns, and Dispose runs later on the worker.
            if (mWorkerAO.IsScheduled) {
                Dus.Trace2("Unregister");
                Dispose();
                return;
            }
            mWorkerAO.Schedule(() => {
                Unregister();
            });
        }

        public void Dispose() { }
    }
}
