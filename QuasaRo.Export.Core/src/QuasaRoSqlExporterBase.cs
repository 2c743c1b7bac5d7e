/*
 * An abstract exporter base that fixes the connection type to a SQL Server connection, created
 * unopened from the given connection string.
 */
using QuasaRo.ContentTransfer.Common;

namespace QuasaRo.Export.Core
{
    public abstract class QuasaRoSqlExporterBase : QuasaRoExporterBase<System.Data.SqlClient.SqlConnection>
    {
        public override System.Data.SqlClient.SqlConnection connection { get; set; }
        protected QuasaRoSqlExporterBase(string connectionString)
        {
            connection = new System.Data.SqlClient.SqlConnection(connectionString);
        }
    }
}
