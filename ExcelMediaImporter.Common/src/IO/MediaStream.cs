namespace ExcelMediaImporter.Common.IO
{
    /// <summary>
    /// Opens files on the device that a path names (see MediaPath).
    /// </summary>
    public static class MediaStream
    {
        public static IVersatileStream CreateVersatileStream(string path)
        {
            switch (MediaPath.GetDeviceType(path))
            {
                case DeviceTypes.FtpServer:
                    return new FtpFileStream(path, FtpFileStreamAccess.ReadWrite);
                case DeviceTypes.SFtpServer:
                    return new SFtpFileStream(path, SFtpFileStreamAccess.ReadWrite);
                default:
                    return new DiskFileStream(path);
            }
        }
    }
}
