using System;
using System.Linq;
using System.Net;
using Renci.SshNet;

namespace ExcelMediaImporter.Common.IO
{
    /// <summary>
    /// The parts of a remote path, ftp://user:password@host:port/path or sftp://user:password@host:port/path.
    /// Path is taken from the user's login folder, as in ftp URLs.
    /// </summary>
    internal class RemotePath
    {
        public string Host;
        public int Port;
        public string User;
        public string Password;
        public string Path;

        public RemotePath(string url)
        {
            var rest = url.Substring(url.IndexOf("://") + 3);
            var slash = rest.IndexOf('/');
            var authority = slash < 0 ? rest : rest.Substring(0, slash);
            Path = slash < 0 ? "" : rest.Substring(slash + 1);
            var at = authority.LastIndexOf('@');
            if (at >= 0)
            {
                var userInfo = authority.Substring(0, at).Split(new[] { ':' }, 2);
                User = Uri.UnescapeDataString(userInfo[0]);
                Password = userInfo.Length > 1 ? Uri.UnescapeDataString(userInfo[1]) : "";
                authority = authority.Substring(at + 1);
            }
            var colon = authority.LastIndexOf(':');
            Host = colon < 0 ? authority : authority.Substring(0, colon);
            Port = colon >= 0 ? int.Parse(authority.Substring(colon + 1)) : url.StartsWith("sftp", StringComparison.OrdinalIgnoreCase) ? 22 : 21;
        }

        /// <summary>
        /// Folders from the first one down to Path itself: "a/b" gives "a", "a/b".
        /// </summary>
        public string[] Folders()
        {
            var parts = Path.TrimEnd('/').Split('/');
            return Enumerable.Range(1, parts.Length).Select(n => string.Join("/", parts, 0, n))
                .Where(p => p.Length > 0).ToArray();
        }

        /// <summary>
        /// An FTP request on the given path of this server (Path when none is given).
        /// </summary>
        public FtpWebRequest Ftp(string method, string path = null)
        {
            var escaped = string.Join("/", (path ?? Path).Split('/').Select(Uri.EscapeDataString));
            var request = (FtpWebRequest)WebRequest.Create("ftp://" + Host + ":" + Port + "/" + escaped);
            request.Method = method;
            request.UsePassive = true;
            request.UseBinary = true;
            request.KeepAlive = false;
            if (User != null)
            {
                request.Credentials = new NetworkCredential(User, Password);
            }
            return request;
        }

        public void FtpCall(string method, string path = null)
        {
            using (Ftp(method, path).GetResponse())
            {
            }
        }

        /// <summary>
        /// Runs an FTP request; false when the server answers that the file or folder is not there.
        /// </summary>
        public bool FtpTry(string method, string path = null)
        {
            try
            {
                FtpCall(method, path);
                return true;
            }
            catch (WebException e) when ((e.Response as FtpWebResponse)?.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
            {
                return false;
            }
        }

        /// <summary>
        /// The shared SFTP client, MediaFile.sclient, connected to this server.
        /// </summary>
        public SftpClient Sftp()
        {
            var client = MediaFile.sclient;
            if (client == null || client.ConnectionInfo.Host != Host || client.ConnectionInfo.Port != Port
                || client.ConnectionInfo.Username != User)
            {
                client?.Dispose();
                client = MediaFile.sclient = new SftpClient(Host, Port, User, Password);
            }
            if (!client.IsConnected)
            {
                client.Connect();
            }
            return client;
        }
    }
}
