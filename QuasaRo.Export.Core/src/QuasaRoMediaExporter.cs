/*
 * An abstract exporter base that stores the media folder path in a static property, so the most
 * recently constructed instance sets it for all.
 */
using QuasaRo.ContentTransfer.Common;

namespace QuasaRo.Export.Core
{
    public abstract class QuasaRoMediaExporter : QuasaRoSqlExporterBase
    {
        public static string MediaPath { get; private set; }
        public QuasaRoMediaExporter(string connectionString, string IvMediaPath) : base(connectionString)
        {
            MediaPath = IvMediaPath;
        }
    }
}
