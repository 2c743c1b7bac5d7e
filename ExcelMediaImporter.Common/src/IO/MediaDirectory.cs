using System;
using System.IO;
using System.Linq;
using System.Net;

namespace ExcelMediaImporter.Common.IO
{
    /// <summary>
    /// Folder operations on the device that a path names (see MediaPath).
    /// </summary>
    public static class MediaDirectory
    {
        public static bool Exists(string path)
        {
            var type = MediaPath.GetDeviceType(path);
            if (type == DeviceTypes.Disk)
            {
                return Directory.Exists(path);
            }
            var remote = new RemotePath(path);
            if (type == DeviceTypes.FtpServer)
            {
                // A path ending in '/' makes the request change into the folder itself.
                return remote.FtpTry(WebRequestMethods.Ftp.ListDirectory, remote.Path.TrimEnd('/') + "/");
            }
            var sftp = remote.Sftp();
            return sftp.Exists(remote.Path) && sftp.GetAttributes(remote.Path).IsDirectory;
        }

        /// <summary>
        /// Creates the folder and the folders above it that are missing.
        /// </summary>
        public static void CreateDirectory(string path)
        {
            var type = MediaPath.GetDeviceType(path);
            if (type == DeviceTypes.Disk)
            {
                Directory.CreateDirectory(path);
                return;
            }
            var remote = new RemotePath(path);
            foreach (var folder in remote.Folders())
            {
                if (type == DeviceTypes.FtpServer && !remote.FtpTry(WebRequestMethods.Ftp.ListDirectory, folder + "/"))
                {
                    remote.FtpCall(WebRequestMethods.Ftp.MakeDirectory, folder);
                }
                else if (type == DeviceTypes.SFtpServer && !remote.Sftp().Exists(folder))
                {
                    remote.Sftp().CreateDirectory(folder);
                }
            }
        }

        public static bool HasContents(string path)
        {
            return Entries(path).Any();
        }

        public static void Delete(string path, bool recursive)
        {
            var type = MediaPath.GetDeviceType(path);
            if (type == DeviceTypes.Disk)
            {
                Directory.Delete(path, recursive);
                return;
            }
            var remote = new RemotePath(path);
            foreach (var entry in recursive ? Entries(path) : new string[0])
            {
                if (Exists(entry))
                {
                    Delete(entry, true);
                }
                else if (type == DeviceTypes.FtpServer)
                {
                    new RemotePath(entry).FtpCall(WebRequestMethods.Ftp.DeleteFile);
                }
                else
                {
                    remote.Sftp().DeleteFile(new RemotePath(entry).Path);
                }
            }
            if (type == DeviceTypes.FtpServer)
            {
                remote.FtpCall(WebRequestMethods.Ftp.RemoveDirectory, remote.Path.TrimEnd('/'));
            }
            else
            {
                remote.Sftp().DeleteDirectory(remote.Path);
            }
        }

        /// <summary>
        /// The full paths of the files and folders in a folder.
        /// </summary>
        private static string[] Entries(string path)
        {
            var type = MediaPath.GetDeviceType(path);
            if (type == DeviceTypes.Disk)
            {
                return Directory.GetFileSystemEntries(path);
            }
            var remote = new RemotePath(path);
            if (type == DeviceTypes.SFtpServer)
            {
                return remote.Sftp().ListDirectory(remote.Path).Where(f => f.Name != "." && f.Name != "..")
                    .Select(f => MediaPath.Combine(path, f.Name)).ToArray();
            }
            using (var response = remote.Ftp(WebRequestMethods.Ftp.ListDirectory, remote.Path.TrimEnd('/') + "/").GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(name => MediaPath.Combine(path, name.Substring(name.LastIndexOf('/') + 1))).ToArray();
            }
        }
    }
}
