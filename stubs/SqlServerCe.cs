// Stand-in for the SQL Server Compact provider (System.Data.SqlServerCe), which no package serves
// here and whose engine is Windows-native. It holds only the members that Back end calls and hands
// the work on to SQLite through Microsoft.Data.Sqlite, so tranporte.sdf is a SQLite file.
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : SqliteConnection
    {
        /// <summary>
        /// Keeps only the Data Source: SQLite here has no encryption and refuses a Password. A `\`
        /// in the path is the folder separator, as on Windows.
        /// </summary>
        public SqlCeConnection(string connectionString)
            : base(new SqliteConnectionStringBuilder
            {
                DataSource = new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"].ToString().Replace('\\', Path.DirectorySeparatorChar)
            }.ToString())
        {
        }

        public new SqlCeCommand CreateCommand()
        {
            return new SqlCeCommand(null, this);
        }
    }

    public class SqlCeCommand : SqliteCommand
    {
        public SqlCeCommand(string commandText, SqlCeConnection connection)
            : base(commandText, connection)
        {
        }
    }

    public class SqlCeParameter : SqliteParameter
    {
        public SqlCeParameter(string parameterName, object value)
            : base(parameterName, value)
        {
        }

        /// <summary>
        /// The type is taken from the value, as SQLite stores it. Size is not passed on: the
        /// callers give 0 for "not set", and SQLite would cut every text to that length.
        /// </summary>
        public SqlCeParameter(string parameterName, SqlDbType dbType, int size, ParameterDirection direction, bool isNullable, byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value)
            : base(parameterName, value)
        {
            Direction = direction;
            IsNullable = isNullable;
            SourceColumn = sourceColumn;
            SourceVersion = sourceVersion;
        }
    }

    public class SqlCeDataAdapter : DbDataAdapter
    {
        public SqlCeDataAdapter(SqlCeCommand selectCommand)
        {
            base.SelectCommand = selectCommand;
        }

        public SqlCeDataAdapter(string selectCommandText, SqlCeConnection selectConnection)
            : this(new SqlCeCommand(selectCommandText, selectConnection))
        {
        }

        public new SqlCeCommand InsertCommand
        {
            get { return (SqlCeCommand)base.InsertCommand; }
            set { base.InsertCommand = value; }
        }

        public new SqlCeCommand UpdateCommand
        {
            get { return (SqlCeCommand)base.UpdateCommand; }
            set { base.UpdateCommand = value; }
        }

        public new SqlCeCommand DeleteCommand
        {
            get { return (SqlCeCommand)base.DeleteCommand; }
            set { base.DeleteCommand = value; }
        }
    }
}
