// Stand-in for SQL Server's System.Data.SqlClient (see README, "Stand-ins"): the members that
// QuasaRo.Export.Core calls, running the given SQL unchanged on PostgreSQL through Npgsql.
using System;
using Npgsql;
using NpgsqlTypes;

namespace System.Data
{
    public enum SqlDbType
    {
        Int
    }
}

namespace System.Data.SqlClient
{
    /// <summary>
    /// The connection string is handed on to Npgsql as it is.
    /// </summary>
    public class SqlConnection
    {
        internal readonly NpgsqlConnection Inner;

        public SqlConnection(string connectionString)
        {
            Inner = new NpgsqlConnection(connectionString);
        }

        public void Open()
        {
            Inner.Open();
        }

        /// <summary>
        /// Unlike the real SqlConnection, this class has no Dispose, so only Close releases the
        /// inner connection.
        /// </summary>
        public void Close()
        {
            Inner.Close();
        }

        public SqlCommand CreateCommand()
        {
            return new SqlCommand(null, this);
        }
    }

    public class SqlCommand : IDisposable
    {
        private readonly NpgsqlCommand _inner;

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            // A null connection throws here, while the real SqlCommand accepts one.
            _inner = new NpgsqlCommand(cmdText, connection.Inner);
            Parameters = new SqlParameterCollection(_inner.Parameters);
        }

        public string CommandText
        {
            get { return _inner.CommandText; }
            set { _inner.CommandText = value; }
        }

        public SqlParameterCollection Parameters { get; }

        public SqlDataReader ExecuteReader()
        {
            return new SqlDataReader(_inner.ExecuteReader());
        }

        public void Dispose()
        {
            _inner.Dispose();
        }
    }

    public class SqlParameterCollection
    {
        private readonly NpgsqlParameterCollection _inner;

        internal SqlParameterCollection(NpgsqlParameterCollection inner)
        {
            _inner = inner;
        }

        /// <summary>
        /// SqlDbType holds only Int, which is PostgreSQL's integer.
        /// </summary>
        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            // The sqlDbType argument is ignored and every parameter becomes an integer, whereas
            // the real collection uses the type passed in.
            return new SqlParameter(_inner.Add(parameterName, NpgsqlDbType.Integer));
        }
    }

    public class SqlParameter
    {
        private readonly NpgsqlParameter _inner;

        internal SqlParameter(NpgsqlParameter inner)
        {
            _inner = inner;
        }

        public object Value
        {
            get { return _inner.Value; }
            set { _inner.Value = value; }
        }
    }

    public class SqlDataReader : IDisposable
    {
        private readonly NpgsqlDataReader _inner;

        internal SqlDataReader(NpgsqlDataReader inner)
        {
            _inner = inner;
        }

        public object this[string name] => _inner[name];

        public bool Read()
        {
            return _inner.Read();
        }

        public int GetInt32(int ordinal)
        {
            return _inner.GetInt32(ordinal);
        }

        public bool IsDBNull(int ordinal)
        {
            return _inner.IsDBNull(ordinal);
        }

        public void Dispose()
        {
            _inner.Dispose();
        }
    }
}
