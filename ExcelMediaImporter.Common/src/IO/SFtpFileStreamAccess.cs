/*
 * The same four access modes as the FTP enum, here for SFTP streams.
 */
using System.Net.Sockets;
using Renci.SshNet.Sftp;
using Renci.SshNet;

namespace ExcelMediaImporter.Common.IO
{
    #region Definition

    public enum SFtpFileStreamAccess
    {
        Undefined,
        Read,
        Write,
        ReadWrite
    }

    #endregion
}
