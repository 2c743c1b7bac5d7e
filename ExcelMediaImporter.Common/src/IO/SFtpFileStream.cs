using System;
using System.IO;
using Renci.SshNet.Sftp;

namespace ExcelMediaImporter.Common.IO
{
    /// <summary>
    /// A file on an SFTP server, through the shared client MediaFile.sclient; the first write replaces the
    /// file, later writes append to it.
    /// </summary>
    public class SFtpFileStream : IVersatileStream
    {
        private readonly RemotePath remote;
        private readonly SFtpFileStreamAccess access;
        private SftpFileStream writer;

        public SFtpFileStream(string path, SFtpFileStreamAccess access)
        {
            remote = new RemotePath(path);
            this.access = access;
        }

        public Stream ReadContent()
        {
            if (access == SFtpFileStreamAccess.Write)
            {
                throw new NotSupportedException("The stream was opened for writing only.");
            }
            return remote.Sftp().OpenRead(remote.Path);
        }

        public void WriteContent(byte[] content)
        {
            Write(content, 0, content.Length);
        }

        public void Write(byte[] content, int offset, int count)
        {
            if (access == SFtpFileStreamAccess.Read)
            {
                throw new NotSupportedException("The stream was opened for reading only.");
            }
            if (writer == null)
            {
                writer = remote.Sftp().Create(remote.Path);
            }
            writer.Write(content, offset, count);
        }

        public void Dispose()
        {
            writer?.Dispose();
        }
    }
}
