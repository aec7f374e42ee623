/*
 * Tests DatabaseTools and SqlTools against three sources: an in-memory DataTable reader, an sdf
 * file in a fresh folder, and a SqlServer.exe process. SqlServerStandIn launches that process once
 * for the test class and kills it on disposal. The MS SQL tests reach the process only through its
 * DataSource string. Each test opens its own connections through the DatabaseTools factories,
 * which return a bool and hand back the connection and command as out parameters. Failed opens are
 * checked through the log text that LogDuring captures.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static Gartetix.GartetixX.Tools.Tests.TestSupport;

namespace Gartetix.GartetixX.Tools.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in of stubs/SqlServer on a free loopback port and ends it afterwards.
    /// </summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        /// <summary>
        /// The SqlServer.exe process, owned by this fixture from the constructor until Dispose
        /// kills it.
        /// </summary>
        private readonly Process _server;

        public SqlServerStandIn()
        {
            // Binding to port 0 lets the operating system pick a free loopback port. The listener
            // is stopped at once so the child process can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // SQL Server style "host,port" data source, which the tests pass straight to
            // CreateMsSqlConnectionAndCommand.
            DataSource = "127.0.0.1," + port;

            // The process gets the port and the same user name and password that the tests log in
            // with. Standard output is redirected so the next line can wait on it.
            _server = Process.Start(new ProcessStartInfo(Path.Combine(OutputFolder, "SqlServer.exe"), port + " gartetix geheim")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the process prints its first line, so the fixture is not handed to any
            // test before the process has started up.
            _server.StandardOutput.ReadLine();
        }

        public string DataSource { get; }

        public void Dispose()
        {
            // Kill comes before Dispose, because Dispose alone only releases the handle and would
            // leave the process running.
            _server.Kill();
            _server.Dispose();
        }
    }

    /// <summary>
    /// xUnit creates a single SqlServerStandIn for all tests of this class and disposes it after
    /// the last one, so every test talks to the same server and database.
    /// </summary>
    public class DatabaseTests : IClassFixture<SqlServerStandIn>
    {
        private readonly SqlServerStandIn _sqlServer;

        public DatabaseTests(SqlServerStandIn aSqlServer)
        {
            _sqlServer = aSqlServer;
        }

        /// <summary>
        /// Runs aSql on the given command and returns the scalar or the affected row count, boxed
        /// as object. Callers must compare with the matching type, for example 2 for a row count or
        /// 2L for a COUNT(*) scalar from the sdf database.
        /// </summary>
        private static object Execute(DbCommand aCommand, string aSql, bool aScalar = false)
        {
            aCommand.CommandText = aSql;
            return aScalar ? aCommand.ExecuteScalar() : aCommand.ExecuteNonQuery();
        }

        [Fact]
        public void ReadDbDef_ReadsFieldsAndFallsBackToDefault()
        {
            // Each column tests one typed reader against a matching column, and then against a
            // column of another type where it must fall back to the default.
            var table = new DataTable();
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Number", typeof(string));
            table.Columns.Add("Count", typeof(int));
            table.Columns.Add("Flag", typeof(bool));
            table.Columns.Add("Day", typeof(DateTime));
            table.Columns.Add("Empty", typeof(string));
            table.Rows.Add("Anna", "abc", 12, true, new DateTime(2021, 3, 4), DBNull.Value);

            using (DataTableReader reader = table.CreateDataReader())
            {
                reader.Read();
                Assert.Equal("Anna", DatabaseTools.ReadDbStringDef(reader, "Name", "-"));
                // A DBNull value and a column name absent from the reader both give the default
                // instead of throwing.
                Assert.Equal("-", DatabaseTools.ReadDbStringDef(reader, "Empty", "-"));
                Assert.Equal("-", DatabaseTools.ReadDbStringDef(reader, "Missing", "-"));
                Assert.Equal(12, DatabaseTools.ReadDbIntDef(reader, "Count", 7));
                // "abc" in a string column cannot be read as an int, so the default 7 comes back.
                Assert.Equal(7, DatabaseTools.ReadDbIntDef(reader, "Number", 7));
                Assert.True(DatabaseTools.ReadDbBoolDef(reader, "Flag", false));
                Assert.False(DatabaseTools.ReadDbBoolDef(reader, "Count", false));
                Assert.Equal(new DateTime(2021, 3, 4), DatabaseTools.ReadDbDateDef(reader, "Day", DateTime.MinValue));
                Assert.Equal(DateTime.MinValue, DatabaseTools.ReadDbDateDef(reader, "Name", DateTime.MinValue));
            }
        }

        [Fact]
        public void CreateSdfConnectionAndCommand_OpensGartetixXSdfByFolderOrFile()
        {
            string folder = NewFolder();
            string sdf = Path.Combine(folder, "GartetixX.sdf");
            // An empty file named GartetixX.sdf is enough for the folder to be accepted. The table
            // is then created inside it.
            File.Create(sdf).Dispose();

            Assert.True(DatabaseTools.CreateSdfConnectionAndCommand(folder, false, "geheim", out DbConnection connection, out DbCommand command));
            using (connection)
            {
                Execute(command, "CREATE TABLE Projects (Id INTEGER, Name TEXT)");
                Assert.Equal(2, Execute(command, "INSERT INTO Projects VALUES (1, 'Alpha'), (2, 'Beta')"));
            }

            // CleanSdfPathName turns the full file path back into its folder. Passing either the
            // folder or the file opens the same database, as the row count of 2 shows.
            Assert.Equal(folder, DatabaseTools.CleanSdfPathName(sdf));
            Assert.True(DatabaseTools.CreateSdfConnectionAndCommand(sdf, false, "geheim", out connection, out command));
            using (connection)
                Assert.Equal(2L, Execute(command, "SELECT COUNT(*) FROM Projects", true));

            // With true, the call succeeds but hands back a connection that is still closed and no
            // command.
            Assert.True(DatabaseTools.CreateSdfConnectionAndCommand(folder, true, "geheim", out connection, out command));
            Assert.Null(command);
            Assert.Equal(ConnectionState.Closed, connection.State);

            // A folder without GartetixX.sdf makes the call return false and log the failure,
            // instead of throwing.
            string log = LogDuring(() => Assert.False(DatabaseTools.CreateSdfConnectionAndCommand(NewFolder(), false, "geheim", out connection, out command)));
            Assert.Contains("Could not establish Sdf DBConnection", log);
        }

        [Fact]
        public void CreateMsSqlConnectionAndCommand_RunsCommandsAndGetRowsCountCounts()
        {
            Assert.True(DatabaseTools.CreateMsSqlConnectionAndCommand(_sqlServer.DataSource, "GartetixX", "gartetix", "geheim", false, out DbConnection connection, out DbCommand command));
            using (connection)
            {
                Execute(command, "CREATE TABLE Mandates (Id INTEGER, Name NVARCHAR(50), Rate FLOAT)");
                Assert.Equal(3, Execute(command, "INSERT INTO Mandates VALUES (1, 'Alpha', 1.5), (2, 'Beta', NULL), (3, NULL, 2)"));

                // GetRowsCount gives 3 for the filled table and 0 for a table that does not exist.
                Assert.Equal(3, DatabaseTools.GetRowsCount("Mandates", connection));
                Assert.Equal(0, DatabaseTools.GetRowsCount("Missing", connection));

                command.CommandText = "SELECT Id, Name, Rate FROM Mandates ORDER BY Id";
                using (DbDataReader reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    // The readers work on a live DbDataReader too. A NULL Rate in the second row
                    // shows up as DBNull through IsDBNull.
                    Assert.Equal("Alpha", DatabaseTools.ReadDbStringDef(reader, "Name", "-"));
                    Assert.Equal(1.5, reader.GetDouble(2));
                    Assert.True(reader.Read());
                    Assert.True(reader.IsDBNull(2));
                }
            }

            // As with the sdf variant, true yields no command.
            Assert.True(DatabaseTools.CreateMsSqlConnectionAndCommand(_sqlServer.DataSource, "GartetixX", "gartetix", "geheim", true, out connection, out command));
            Assert.Null(command);
        }

        [Fact]
        public void CreateMsSqlConnectionAndCommand_FailsOnWrongPasswordOrBlankCatalog()
        {
            DbConnection connection = null;
            DbCommand command = null;
            string log = LogDuring(() => Assert.False(DatabaseTools.CreateMsSqlConnectionAndCommand(_sqlServer.DataSource, "GartetixX", "gartetix", "falsch", false, out connection, out command)));
            Assert.Contains("Could not establish MSSQL DBConnection", log);
            // The logged text carries the server's error number as well as the fixed message.
            Assert.Contains("18456", log);

            // A blank catalog name fails before any connection object is handed out, so connection
            // stays null.
            Assert.False(DatabaseTools.CreateMsSqlConnectionAndCommand(_sqlServer.DataSource, " ", "gartetix", "geheim", false, out connection, out command));
            Assert.Null(connection);
        }

        [Fact]
        public void SqlTools_BuildsLiteralsForOleDbAndSqlServer()
        {
            var when = new DateTime(2021, 3, 4, 10, 20, 30);
            Type oleDb = typeof(OleDbConnection), sql = typeof(SqlConnection);

            // OleDb gets a bare boolean, while SQL Server gets it as a quoted string.
            Assert.Equal("True", SqlTools.GenerateBoolStringForDb(true, oleDb));
            Assert.Equal("'False'", SqlTools.GenerateBoolStringForDb(false, sql));
            // OleDb dates are wrapped in #, while SQL Server dates use convert with style 112 and
            // the compact yyyyMMdd form. A null date becomes the NULL literal.
            Assert.Equal("#2021-03-04 10:20:30#", SqlTools.GenerateDateTimeStringForDb(when, oleDb));
            Assert.Equal("convert(datetime, '20210304 10:20:30', 112)", SqlTools.GenerateDateTimeStringForDb(when, sql));
            Assert.Equal("NULL", SqlTools.GenerateDateTimeStringForDb(null, sql));
            Assert.Equal("#10:20:30#", SqlTools.GenerateDateTimeStringForDbJustForHours(when, oleDb));
            Assert.Equal("convert(datetime, '18991230 10:20:30', 112)", SqlTools.GenerateDateTimeStringForDbJustForHours(when, sql));
            Assert.Equal("#2021-03-04#", SqlTools.GenerateDateTimeStringForDbJustForDate(when, oleDb));
            Assert.Equal("convert(datetime, '20210304', 112)", SqlTools.GenerateDateTimeStringForDbJustForDate(when, sql));
            // The decimal separator differs by provider: a comma for OleDb and a point for SQL
            // Server, both quoted.
            Assert.Equal("'1,5'", SqlTools.GenerateFloat(1.5, oleDb));
            Assert.Equal("'1.5'", SqlTools.GenerateFloat(1.5, sql));
            Assert.Equal("NULL", SqlTools.GenerateFloatForExport(null));
            // The int setter ends with ", " so calls can be chained. The long setter with null and
            // false writes NULL and no trailing comma.
            Assert.Equal(" Id = 5, ", SqlTools.BuildSqlSetIntStatement("Id", 5));
            Assert.Equal(" Id = NULL", SqlTools.BuildSqlSetLongStatement("Id", null, false));
            // ParameterString cuts the value to the given length, and an all-blank value becomes
            // empty.
            Assert.Equal("abc", SqlTools.ParameterString("abcdef", 3));
            Assert.Equal(string.Empty, SqlTools.ParameterString("   ", 3));
            Assert.Equal("2021-03-04T10:20:30", DatabaseTools.CreateCultureIndependentSqlDateTime(when));
        }
    }
}
