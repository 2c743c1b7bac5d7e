/*
 * Represents one remote file reached over FTP through the request that RemotePath(path).Ftp
 * builds. ReadContent downloads the whole file into memory and rewinds it before returning it.
 * Write and WriteContent only append to a local buffer and set the pending flag. FtpUpload sends
 * the whole buffer in one upload request, and Dispose calls it, so writes reach the server only on
 * upload or disposal.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ExcelMediaImporter.Common.Extensions;
using Renci.SshNet.Sftp;
using Renci.SshNet;

namespace ExcelMediaImporter.Common.IO
{
    #region Definition

    public enum FtpFileStreamAccess
    {
        Undefined,
        Read,
        Write,
        ReadWrite
    }

    public interface IFtpStream : IDisposable
    {
        void FtpUpload();
    }

    #endregion

    /// <summary>
    /// A file on an FTP server: reading downloads it, writes are kept in memory and uploaded as the whole
    /// file on FtpUpload or Dispose.
    /// </summary>
    public class FtpFileStream : IVersatileStream, IFtpStream
    {
        private readonly string path;
        private readonly FtpFileStreamAccess access;
        private readonly MemoryStream buffer = new MemoryStream();
        /// <summary>
        /// Set by each Write and cleared only after the upload response arrives, so a stream that
        /// was never written never uploads.
        /// </summary>
        private bool pending;

        public FtpFileStream(string path, FtpFileStreamAccess access)
        {
            this.path = path;
            this.access = access;
        }

        public Stream ReadContent()
        {
            // Only Write-only access is refused, so Read, ReadWrite and Undefined may all
            // download.
            if (access == FtpFileStreamAccess.Write)
            {
                throw new NotSupportedException("The stream was opened for writing only.");
            }
            using (var response = new RemotePath(path).Ftp(WebRequestMethods.Ftp.DownloadFile).GetResponse())
            {
                var content = response.GetResponseStream().ToMemoryStream();
                content.Position = 0;
                return content;
            }
        }

        public void WriteContent(byte[] content)
        {
            Write(content, 0, content.Length);
        }

        public void Write(byte[] content, int offset, int count)
        {
            // Only Read-only access is refused, so Undefined and ReadWrite may buffer writes.
            if (access == FtpFileStreamAccess.Read)
            {
                throw new NotSupportedException("The stream was opened for reading only.");
            }
            // Each write appends to the buffer, so an upload replaces the remote file with
            // everything written so far.
            buffer.Write(content, offset, count);
            pending = true;
        }

        public void FtpUpload()
        {
            if (!pending)
            {
                return;
            }
            var request = new RemotePath(path).Ftp(WebRequestMethods.Ftp.UploadFile);
            request.ContentLength = buffer.Length;
            using (var upload = request.GetRequestStream())
            {
                buffer.WriteTo(upload);
            }
            // If this call throws, pending stays true and a later Dispose tries the upload again.
            using (request.GetResponse())
            {
            }
            pending = false;
        }

        public void Dispose()
        {
            FtpUpload();
        }
    }
}
