using System;
using Ixvera.IFace.Filemanageri;

namespace Ixvera.Ctlrsvc.JDFProcessor.Server
{
    /// <summary>
    /// Interface for a managed file that contains convenience members
    /// </summary>
    public interface IFileManagerFile : IDisposable
    {
        /// <summary>
        /// Opens a file in mode for access to the file contents, and returns the filename in fileName.
        /// </summary>
        /// <param name="mode">OpenMode needed</param>
        /// <param name="fileName">the full name of the file open</param>
        void Open(OpenMode mode, out string fileName);

        /// <summary>
        /// Closes a file
        /// </summary>
        void Close();

        /// <summary>
        /// Increment the persistency counter of the managed file.
        /// </summary>
        void IncrementFilePersistency();

        /// <summary>
        /// Returns the unique ID number of the file manager handle.
        /// </summary>
        int getFileManagerFileID();
    }
}
