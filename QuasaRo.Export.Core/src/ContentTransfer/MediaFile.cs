using QuasaRo.ContentTransfer.Common.Storage;

namespace QuasaRo.ContentTransfer.Common
{
    /// <summary>
    /// A media file found on disk.
    /// </summary>
    public class MediaFile : IMedia
    {
        public MediaFile(string physicalPath)
        {
            PhysicalPath = physicalPath;
        }

        public string PhysicalPath { get; }
    }
}
