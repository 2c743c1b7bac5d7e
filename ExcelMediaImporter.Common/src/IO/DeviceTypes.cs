/*
 * Kinds of storage device, with Unknown as the zero default.
 */
namespace ExcelMediaImporter.Common.IO
{
    public enum DeviceTypes
    {
        Unknown,
        Disk,
        FtpServer,
        SFtpServer
    }
}
