using System.IO;
using System.Net;
using Renci.SshNet;

namespace ExcelMediaImporter.Common.IO
{
    /// <summary>
    /// File checks on the device that a path names (see MediaPath).
    /// </summary>
    public static class MediaFile
    {
        /// <summary>
        /// The SFTP client shared by all sftp:// paths; it connects again on the next call once it is
        /// disconnected. Its SshConnectionException reaches the caller.
        /// </summary>
        public static SftpClient sclient;

        public static bool Exists(string path)
        {
            switch (MediaPath.GetDeviceType(path))
            {
                case DeviceTypes.FtpServer:
                    return new RemotePath(path).FtpTry(WebRequestMethods.Ftp.GetFileSize);
                case DeviceTypes.SFtpServer:
                    var remote = new RemotePath(path);
                    return remote.Sftp().Exists(remote.Path);
                default:
                    return File.Exists(path);
            }
        }
    }
}
