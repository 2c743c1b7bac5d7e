using QuasaRo.ContentTransfer.Common.Storage;

namespace QuasaRo.ContentTransfer.Common
{
    /// <summary>
    /// Base of the exporters: reads from a source over T and hands what it finds to the storages.
    /// </summary>
    public abstract class QuasaRoExporterBase<T>
    {
        public abstract T connection { get; set; }

        public abstract void Export(IMediaDataStorage dataStorage, IMediaStorage mediaStorage);
    }
}
