// Stand-in for the controller's file manager and its client package (Ixvera.IFace.Filemanageri): one
// manager a process, keeping files by id in <OCEROOT>/FileManager/ with a persistency count each; a
// file whose count drops to zero is deleted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Filemanageri
{
    public enum OpenMode
    {
        READ,
        WRITE
    }

    public enum FileType
    {
        JDF
    }

    public interface IFile
    {
        /// <summary>
        /// True and the file's path when the file can be opened in that mode.
        /// </summary>
        bool OpenFile(OpenMode mode, out string fileName);
        void Close(OpenMode mode);
    }

    public interface IFileRecoverySession
    {
        bool TryIncrementFilePersistency(int fileId);
    }

    public interface IFileRecoveryListener
    {
        void FileRecoveryAvailable(IFileRecoverySession session);
    }

    public interface IFilemanager
    {
        void RegisterClient(string name);
        IFile CreateFile(FileType type, out int fileId);
        IFile GetFile(int fileId);
        void IncrementFilePersistency(int fileId);
        void DecrementFilePersistency(int fileId);

        /// <summary>
        /// The listener hears FileRecoveryAvailable from another thread.
        /// </summary>
        void GetFileRecoverySession(IFileRecoveryListener listener);
    }

    public static class FilemanagerConnector
    {
        private static readonly FileManager mFileManager = new FileManager();

        public static IFilemanager Connect()
        {
            return mFileManager;
        }

        public static void Disconnect(IFilemanager fileManager)
        {
            Dus.Trace2("Client disconnected", "FILEMANAGER");
        }
    }

    internal class ManagedFile : IFile
    {
        public ManagedFile(string path)
        {
            Path = path;
        }

        public string Path { get; }
        public int Persistency { get; set; }

        public bool OpenFile(OpenMode mode, out string fileName)
        {
            fileName = Path;
            return mode == OpenMode.WRITE || File.Exists(Path);
        }

        /// <summary>
        /// The client works on the path itself, so there is no handle to close.
        /// </summary>
        public void Close(OpenMode mode)
        {
        }
    }

    internal class FileManager : IFilemanager, IFileRecoverySession
    {
        private readonly Dictionary<int, ManagedFile> mFiles = new Dictionary<int, ManagedFile>();
        private int mLastFileId;

        public void RegisterClient(string name)
        {
            Dus.Trace2("Client registered: " + name, "FILEMANAGER");
        }

        public IFile CreateFile(FileType type, out int fileId)
        {
            string folder = Path.Combine(Environment.GetEnvironmentVariable("OCEROOT") ?? ".", "FileManager");
            Directory.CreateDirectory(folder);
            lock (mFiles)
            {
                fileId = ++mLastFileId;
                ManagedFile file = new ManagedFile(Path.Combine(folder, "file" + fileId + "." + type.ToString().ToLower()));
                mFiles.Add(fileId, file);
                return file;
            }
        }

        public IFile GetFile(int fileId)
        {
            lock (mFiles)
            {
                ManagedFile file;
                return mFiles.TryGetValue(fileId, out file) ? file : null;
            }
        }

        public void IncrementFilePersistency(int fileId)
        {
            TryIncrementFilePersistency(fileId);
        }

        public bool TryIncrementFilePersistency(int fileId)
        {
            lock (mFiles)
            {
                ManagedFile file;
                if (mFiles.TryGetValue(fileId, out file))
                {
                    file.Persistency++;
                }
                return file != null;
            }
        }

        public void DecrementFilePersistency(int fileId)
        {
            lock (mFiles)
            {
                ManagedFile file;
                if (mFiles.TryGetValue(fileId, out file) && --file.Persistency <= 0)
                {
                    mFiles.Remove(fileId);
                    File.Delete(file.Path);
                }
            }
        }

        public void GetFileRecoverySession(IFileRecoveryListener listener)
        {
            Task.Run(() => listener.FileRecoveryAvailable(this));
        }
    }
}
