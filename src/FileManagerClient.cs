/*
 * Wraps a file manager connection for the JDF processor: Connect obtains and registers the
 * connection, Disconnect releases it, and nested FileManagerFile objects create or look up files
 * through it and open and close them under a lock on the shared active object. Recovery runs in
 * two steps: RecoverInternal stores a completion callback and requests a recovery session, and the
 * file manager later calls FileRecoveryAvailable, which on the active object stores the session
 * and runs the callback once. TryIncrementFilePersistency needs that session, so it is only usable
 * after the callback has run.
 */
using System;
using Ixvera.IFace.AO;
using Ixvera.IFace.Filemanageri;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.JDFProcessor.Server
{
    public class FileManagerClient : IFileRecoveryListener
    {


        public delegate void InternalRecoveryCompleteDelegate();
        private InternalRecoveryCompleteDelegate mRecoveryCompleteDelegate;

        private IFilemanager mFileManager;
        private readonly IActiveObject mActiveObject;
        private IFileRecoverySession mRecoverySession;

        public FileManagerClient(IActiveObject activeObject)
        {
            mActiveObject = activeObject;
        }

        public void Connect()
        {
            try
            {
            // If connecting or registering throws, the exception is only traced, and mFileManager
            // may stay null.
            mFileManager = FilemanagerConnector.Connect();
            mFileManager.RegisterClient("JDFProcessor");
            }
            catch (Exception ex)
            {
                Dus.Trace2((
                    string.Format("Exception {0}, when connect to File manager", ex.ToString())));
            }
        }

        public void RecoverInternal(InternalRecoveryCompleteDelegate complete)
        {


            // Only one pending callback is kept, so a second call made before the session arrives
            // replaces the first.
            mRecoveryCompleteDelegate = complete;
            mFileManager.GetFileRecoverySession(this);
        }

        public void Disconnect()
        {
            // With the session cleared, the check in TryIncrementFilePersistency fails until a new
            // recovery completes.
            mRecoverySession = null;
            FilemanagerConnector.Disconnect(mFileManager);
            mFileManager = null;
        }

        /// <summary>
        /// Handle for one file manager file; the open flag and open mode recorded by Open are
        /// reused by Close and Dispose, which close with that same mode.
        /// </summary>
        public class FileManagerFile : IFileManagerFile
        {
            private FileManagerClient mParent;
            private IFile mFile;
            private int mFileID;
            private bool mFileIsOpen;
            private OpenMode mOpenMode;

            internal FileManagerFile(FileType type, FileManagerClient parent)
            {
                mFileIsOpen = false;
                mParent = parent;
                // With no parent or no connection mFile stays null and mFileID stays 0.
                mFile = mParent?.mFileManager?.CreateFile(type, out mFileID);
            }

            internal FileManagerFile(FileManagerClient parent, int fileid)
            {
                mFileIsOpen = false;
                mParent = parent;
                mFileID = fileid;
                mFile = mParent?.mFileManager?.GetFile(mFileID);
            }

            ~FileManagerFile()
            {
                mFile = null;
            }


            public void Open(OpenMode mode, out string fileName)
            {

                // Every file of this client locks the same parent active object, so Open and Close
                // calls on them are serialised against each other.
                lock (mParent.mActiveObject)
                {
                    Dus.Assert(mFileIsOpen == false, "File already open");

                    try
                    {
                        mOpenMode = mode;
                        Dus.Assert(mFile.OpenFile(mOpenMode, out fileName),
                            string.Format("Unable to open file with ID {0}", mFileID));
                        mFileIsOpen = true;
                        Dus.Trace2((string.Format("File with id [{0}] with openmode [{1}] opened",
                            mFileID, mOpenMode.ToString()
                        )));
                    }
                    catch (Exception ex)
                    {
                        // When an exception occurs before the flag is set, the out name is empty
                        // and mFileIsOpen stays false, so a later Close fails its check.
                        fileName = "";
                        
                        Dus.Trace2((
                            string.Format("Exception, when open file. {0}", ex.ToString())));
                    }
                }
            }

            public void Close()
            {
                lock (mParent.mActiveObject)
                {
                    Dus.Assert(mFileIsOpen, "File not open");

                    mFile.Close(mOpenMode);
                    mFileIsOpen = false;

                    Dus.Trace2((string.Format("File with id [{0}] openmode [{1}] closed",
                        mFileID, mOpenMode.ToString()
                    )));
                }
            }

            public void IncrementFilePersistency()
            {
                mParent.mFileManager.IncrementFilePersistency(mFileID);
            }

            /// <summary>
            /// For use in fetching shared data
            /// </summary>
            public int getFileManagerFileID()
            {
                return mFileID;
            }


            /// <summary>
            /// Closes only if still open, without taking the parent lock, and then drops the file
            /// reference.
            /// </summary>
            public void Dispose()
            {
                if (mFileIsOpen)
                {
                    mFile.Close(mOpenMode);
                    mFileIsOpen = false;
                }

                mFile = null;
            }
        }

        public bool TryIncrementFilePersistency(int fileId)
        {
            // Requires FileRecoveryAvailable to have stored a session first.
            Dus.Assert(mRecoverySession != null, 
                $"TryIncrementFilePersistency called before recovery can be done");
            return mRecoverySession.TryIncrementFilePersistency(fileId);
        }

        public void DecrementFilePersistency(int fileId)
        {
            mFileManager.DecrementFilePersistency(fileId);
        }

        public IFileManagerFile GetFile(int fileid)
        {
            return new FileManagerFile(this, fileid);
        }

        public void FileRecoveryAvailable(IFileRecoverySession session)
        {
            // The session and delegate are handled on the active object, and the delegate is
            // cleared after it runs, so it fires once per RecoverInternal.
            mActiveObject.Schedule(() =>
            {
                mRecoverySession = session;
                Dus.Assert(mRecoveryCompleteDelegate != null,
                    $"TryIncrementFilePersistency called before recovery can be done");
                mRecoveryCompleteDelegate();
                mRecoveryCompleteDelegate = null;                
            });
        }


    }



}
