/*
 * Reads an int column that may hold SQL NULL, returning null where GetInt32 alone would throw.
 */
using System.Data.SqlClient;

namespace QuasaRo.Export.Core.v3_4
{
    public static class SqlDataReaderExtensions
    {
        public static int? GetNullableInt(this SqlDataReader reader, int ordinal)
        {
            if (reader.IsDBNull(ordinal))
            {
                return null;
            }

            return reader.GetInt32(ordinal);
        }
    }
}
