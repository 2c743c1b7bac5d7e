using System;
using System.Net.Sockets;
using Renci.SshNet.Sftp;
using Renci.SshNet;

namespace ExcelMediaImporter.Common.IO
{
    #region Definition

    public enum FtpFileStreamAccess
    {
        /// <summary>
        /// Undefined is the default value of an uninitialized field, so access was never set rather
        /// than read.
        /// </summary>
        Undefined,
        Read,
        Write,
        ReadWrite
    }

    public interface IFtpStream : IDisposable
    {
        /// <summary>
        /// Callers dispose the stream after upload, since the interface extends IDisposable.
        /// </summary>
        void FtpUpload();
    }

    #endregion
}
