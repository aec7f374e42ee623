// Stand-in for SQL Server Compact 4.0 (System.Data.SqlServerCe), which is not served here and whose
// engine is Windows-native. It holds only what DatabaseTools uses and hands the database work on to
// SQLite through Mono.Data.Sqlite. The password is not checked: SQLite has none.
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource { set { this["Data Source"] = value; } }
        public string Password { set { this["Password"] = value; } }
        public int MaxDatabaseSize { set { this["Max Database Size"] = value; } }
        public int FlushInterval { set { this["Flush Interval"] = value; } }
        public int FileAccessRetryTimeout { set { this["File Access Retry Timeout"] = value; } }
    }

    public class SqlCeConnection : DbConnection
    {
        private readonly SqliteConnection _sqliteConnection = new SqliteConnection();

        public override string ConnectionString { get; set; } = string.Empty;
        public override string Database => _sqliteConnection.Database;
        public override string DataSource => _sqliteConnection.DataSource;
        public override string ServerVersion => _sqliteConnection.ServerVersion;
        public override ConnectionState State => _sqliteConnection.State;

        /// <summary>
        /// Opens the file named by Data Source; like SQL Server Compact it fails when the file does
        /// not exist instead of creating it.
        /// </summary>
        public override void Open()
        {
            string dataSource = (string)new DbConnectionStringBuilder { ConnectionString = ConnectionString }["Data Source"];

            if (!File.Exists(dataSource))
                throw new FileNotFoundException("The database file cannot be found. Check the path to the database. [ Data Source = " + dataSource + " ]", dataSource);

            _sqliteConnection.ConnectionString = new SqliteConnectionStringBuilder { DataSource = dataSource }.ConnectionString;
            _sqliteConnection.Open();
        }

        public override void Close() => _sqliteConnection.Close();
        public override void ChangeDatabase(string aDatabaseName) => _sqliteConnection.ChangeDatabase(aDatabaseName);
        protected override DbTransaction BeginDbTransaction(IsolationLevel aIsolationLevel) => _sqliteConnection.BeginTransaction(aIsolationLevel);
        protected override DbCommand CreateDbCommand() => _sqliteConnection.CreateCommand();

        protected override void Dispose(bool aDisposing)
        {
            if (aDisposing)
                _sqliteConnection.Dispose();
            base.Dispose(aDisposing);
        }
    }
}
