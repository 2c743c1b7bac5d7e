using System;
using System.IO;

namespace ExcelMediaImporter.Common.IO
{
    /// <summary>
    /// Paths on any device: a local path is the disk, ftp://user:password@host:port/path an FTP server and
    /// sftp://user:password@host:port/path an SFTP server.
    /// </summary>
    public static class MediaPath
    {
        public static DeviceTypes GetDeviceType(string path)
        {
            if (path?.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) == true)
            {
                return DeviceTypes.FtpServer;
            }
            if (path?.StartsWith("sftp://", StringComparison.OrdinalIgnoreCase) == true)
            {
                return DeviceTypes.SFtpServer;
            }
            return DeviceTypes.Disk;
        }

        public static string Combine(string path1, string path2)
        {
            if (GetDeviceType(path1) == DeviceTypes.Disk)
            {
                return Path.Combine(path1, path2);
            }
            return path1.TrimEnd('/') + "/" + path2.TrimStart('/');
        }
    }
}
