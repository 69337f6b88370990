// Stand-in for System.Data.SqlClient in the build that runs here: SQL Server can't be had, so each
// class hands its work on to the served MySqlConnector, against the MariaDB database that
// multiMAXImport.sql makes. Only the members the Amag Driver calls.
using System;
using System.Data;
using MySqlConnector;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        internal readonly MySqlConnection Inner = new MySqlConnection();

        public string ConnectionString
        {
            get { return Inner.ConnectionString; }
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

    public sealed class SqlCommand : IDisposable
    {
        internal readonly MySqlCommand Inner;

        public SqlCommand(string commandText, SqlConnection connection)
        {
            Inner = new MySqlCommand(commandText, connection == null ? null : connection.Inner);
        }

        public int CommandTimeout
        {
            get { return Inner.CommandTimeout; }
            set { Inner.CommandTimeout = value; }
        }

        public MySqlParameterCollection Parameters
        {
            get { return Inner.Parameters; }
        }

        public object ExecuteScalar()
        {
            return Inner.ExecuteScalar();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public sealed class SqlDataAdapter : IDisposable
    {
        internal readonly MySqlDataAdapter Inner = new MySqlDataAdapter();
        private SqlCommand _selectCommand;

        public SqlCommand SelectCommand
        {
            get { return _selectCommand; }
            set
            {
                _selectCommand = value;
                Inner.SelectCommand = value == null ? null : value.Inner;
            }
        }

        public int Fill(DataSet dataSet)
        {
            return Inner.Fill(dataSet);
        }

        public int Update(DataTable dataTable)
        {
            return Inner.Update(dataTable);
        }

        public void Dispose()
        {
            Inner.Dispose();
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
