// Stand-in for System.Data.SqlClient in the build that runs here: SQL Server can't be had, so each
// class hands its work on to the served MySqlConnector, against the MariaDB database that
// multiMAXImport.sql makes. Only the members the Amag Driver calls.
using System.Data;
using MySqlConnector;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        internal readonly MySqlConnection Inner = new MySqlConnection();

        /// <summary>
        /// Write-only in this stub, while the real SqlConnection.ConnectionString can also be read.
        /// </summary>
        public string ConnectionString
        {
            set { Inner.ConnectionString = value; }
        }

        public ConnectionState State
        {
            get { return Inner.State; }
        }

        public void Open()
        {
            Inner.Open();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public sealed class SqlCommand
    {
        internal readonly MySqlCommand Inner;

        public SqlCommand(string commandText, SqlConnection connection)
        {
            Inner = new MySqlCommand(commandText, connection == null ? null : connection.Inner);
        }

        public int CommandTimeout
        {
            set { Inner.CommandTimeout = value; }
        }

        /// <summary>
        /// Gives MySqlConnector's MySqlParameterCollection rather than the SqlParameterCollection
        /// that System.Data.SqlClient returns, so parameters added here are MySqlParameter objects.
        /// </summary>
        public MySqlParameterCollection Parameters
        {
            get { return Inner.Parameters; }
        }

        public object ExecuteScalar()
        {
            return Inner.ExecuteScalar();
        }
    }

    public sealed class SqlDataAdapter
    {
        internal readonly MySqlDataAdapter Inner = new MySqlDataAdapter();

        public SqlCommand SelectCommand
        {
            set { Inner.SelectCommand = value == null ? null : value.Inner; }
        }

        public int Fill(DataSet dataSet)
        {
            return Inner.Fill(dataSet);
        }

        public int Update(DataTable dataTable)
        {
            return Inner.Update(dataTable);
        }
    }

    public sealed class SqlCommandBuilder
    {
        private readonly MySqlCommandBuilder _inner;

        public SqlCommandBuilder(SqlDataAdapter adapter)
        {
            _inner = new MySqlCommandBuilder(adapter.Inner);
        }
    }
}
