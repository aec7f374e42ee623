/*
 * Helpers for the database layer: building connection strings, opening SQL Server Compact or SQL
 * Server connections, reading typed columns from a DbDataReader with a fallback default, counting
 * table rows and formatting dates for SQL text. The column readers and GetRowsCount catch failures
 * and answer with the default or 0. The two Create methods report success through their bool
 * result and hand the open connection and command to the caller through out parameters unless
 * asked to close them.
 */
using Gartetix.GartetixX.Log;
using System;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.IO;

namespace Gartetix.GartetixX.Tools
{
    public static class DatabaseTools
    {
        /// <summary>
        /// Kultur ist wichtig, da sonst die Datumsformatierung fehlerhaft ist, bzw. DateTime.Parse() fehlschlägt
        /// </summary>
        public static string CreateCultureIndependentSqlDateTime(DateTime aDateTime)
        {
            // The "s" pattern is the sortable form year-month-dayThour:minute:second, the same in
            // every culture, with no fraction of a second and no time zone, so milliseconds are
            // lost.
            return aDateTime.ToString("s");
        }

        /// <summary>
        /// Parses the text as an OLE DB connection string and replaces only its Data Source; the
        /// other keys are kept. A string that does not parse gives an empty string instead of an
        /// exception.
        /// </summary>
        public static string ChangeDbFileinConnectionstring(string aConnectionString, string aNewFilename)
        {
            try
            {
                OleDbConnectionStringBuilder mOleDbConnectionStringBuilder = new OleDbConnectionStringBuilder(aConnectionString);
                mOleDbConnectionStringBuilder.DataSource = aNewFilename;

                return mOleDbConnectionStringBuilder.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// DBNull and any exception, such as an unknown column name, both give aDefault; any other
        /// value is returned through ToString.
        /// </summary>
        public static string ReadDbStringDef(DbDataReader aReader, string aFieldName, string aDefault)
        {
            try
            {
                if (aReader[aFieldName] != DBNull.Value)
                    return aReader[aFieldName].ToString();
                else
                    return aDefault;
            }
            catch (Exception)
            {
                return aDefault;
            }
        }

        /// <summary>
        /// Goes through ToString and Int32.TryParse, so an integer stored as text works too; a
        /// value that is not a whole int, such as "12.5" or a number beyond the Int32 range, gives
        /// aDefault.
        /// </summary>
        public static int ReadDbIntDef(DbDataReader aReader, string aFieldName, int aDefault)
        {
            try
            {
                if (aReader[aFieldName] != DBNull.Value)
                {
                    string readerString = aReader[aFieldName].ToString();

                    int resultInt = aDefault;

                    if (!Int32.TryParse(readerString, out resultInt))
                        resultInt = aDefault;

                    return resultInt;
                }
                else
                    return aDefault;
            }
            catch (Exception)
            {
                return aDefault;
            }
        }

        /// <summary>
        /// A direct unboxing cast: only a stored bool is read, and a 1 stored as an integer throws
        /// InvalidCastException, which gives aDefault.
        /// </summary>
        public static bool ReadDbBoolDef(DbDataReader aReader, string aFieldName, bool aDefault)
        {
            try
            {
                if (aReader[aFieldName] != DBNull.Value)
                    return (bool)aReader[aFieldName];
                else
                    return aDefault;
            }
            catch (Exception)
            {
                return aDefault;
            }
        }

        /// <summary>
        /// Same pattern as ReadDbBoolDef: the value must already be a DateTime, so a date held as
        /// text gives aDefault.
        /// </summary>
        public static DateTime ReadDbDateDef(DbDataReader aReader, string aFieldName, DateTime aDefault)
        {
            try
            {
                if (aReader[aFieldName] != DBNull.Value)
                    return (DateTime)aReader[aFieldName];
                else
                    return aDefault;
            }
            catch (Exception)
            {
                return aDefault;
            }
        }

        /// <summary>
        /// Builds a command only for OleDbConnection and SqlConnection; any other connection type
        /// ends in the catch and the 0 result. The connection must already be open, and 0 also
        /// stands for an error, so it does not prove that the table is empty.
        /// </summary>
        public static int GetRowsCount(string aTableName, DbConnection aDatabaseConnection)
        {
            ErrorLogger.StaticLogger.Log(ErrorLogLevel.Warning, "DBUtils", "GetRowsCount()");

            DbCommand CurrentDbCommand = null;

            try
            {
                if (aDatabaseConnection is OleDbConnection)
                {
                    CurrentDbCommand = new OleDbCommand { Connection = (OleDbConnection)aDatabaseConnection };
                }
                else if (aDatabaseConnection is SqlConnection)
                {
                    CurrentDbCommand = new SqlCommand { Connection = (SqlConnection)aDatabaseConnection };
                }

                string dbQuery = "SELECT COUNT(*) FROM " + aTableName;

                CurrentDbCommand.CommandText = dbQuery;
                var queryResult = CurrentDbCommand.ExecuteScalar();

                if (queryResult != null)
                {
                    // Parsing the text accepts whatever numeric type the provider returns for
                    // COUNT(*), where a direct cast to int would need that exact type.
                    int result = int.Parse(queryResult.ToString());

                    ErrorLogger.StaticLogger.Log(ErrorLogLevel.Warning, "DBUtils", "GetRowsCount() - " + result.ToString());

                    return result;
                }
                else
                {
                    ErrorLogger.StaticLogger.Log(ErrorLogLevel.Warning, "DBUtils", "GetRowsCount() = " + queryResult);
                }
            }
            catch (Exception exc)
            {
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "Controller", "Cannot connect to database", exc);
            }
            finally
            {
                CurrentDbCommand?.Dispose();
            }

            return 0;
        }

        public static string CleanSdfPathName(string aPath)
        {
            string dbSdfPathName = aPath;

            // Accepts either a folder or a full path to GartetixX.sdf and reduces it to the
            // folder. The match is case-sensitive.
            if (dbSdfPathName.Contains("GartetixX.sdf"))
                dbSdfPathName = Path.GetDirectoryName(dbSdfPathName);

            return dbSdfPathName;
        }

        /// <summary>
        /// Opens GartetixX.sdf in the given folder. With aCloseAndDispose it only tests that the
        /// database can be opened, and both outputs come back disposed or null. Otherwise the
        /// caller owns the open connection and the command.
        /// </summary>
        public static bool CreateSdfConnectionAndCommand(string aPath, bool aCloseAndDispose, string aDbPassword, out DbConnection aCeConnection, out DbCommand aCeCommand)
        {
            aCeConnection = null;
            aCeCommand = null;

            bool wasSuccesssful = false;

            try
            {
                SqlCeConnectionStringBuilder mSqlCeConnectionStringBuilder = new SqlCeConnectionStringBuilder();

                // FlushInterval and FileAccessRetryTimeout are in seconds, MaxDatabaseSize in
                // megabytes.
                mSqlCeConnectionStringBuilder.FlushInterval = 1;
                mSqlCeConnectionStringBuilder.MaxDatabaseSize = 4091;
                mSqlCeConnectionStringBuilder.FileAccessRetryTimeout = 5;
                mSqlCeConnectionStringBuilder.Password = aDbPassword;
                // The file name is always GartetixX.sdf; CleanSdfPathName lets aPath be either the
                // folder or the file itself.
                mSqlCeConnectionStringBuilder.DataSource = Path.Combine(CleanSdfPathName(aPath), "GartetixX.sdf");

                aCeConnection = new SqlCeConnection();
                aCeConnection.ConnectionString = mSqlCeConnectionStringBuilder.ConnectionString;

                aCeConnection.Open();

                if (!aCloseAndDispose)
                    aCeCommand = aCeConnection.CreateCommand();
                else
                {
                    aCeConnection.Close();
                    aCeConnection.Dispose();
                }

                wasSuccesssful = true;
            }
            catch (Exception e)
            {
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Warning, "DatabaseTools.CreateSdfConnectionAndCommand()", "Could not establish Sdf DBConnection", e);
            }

            return wasSuccesssful;
        }

        /// <summary>
        /// Needs a non-blank data source, catalog and user id and returns false without logging
        /// when one is blank; the password may be empty. With aCloseAndDispose false the caller
        /// owns the open connection and its command; with it true the method only shows that the
        /// server accepted the login.
        /// </summary>
        public static bool CreateMsSqlConnectionAndCommand(string aDataSouce, string aInitialCatalog, string aUserId, string aPassword, bool aCloseAndDispose, out DbConnection aMsSqlConnection, out DbCommand aMsSqlCommand)
        {
            bool wasSuccessFul = true;

            aMsSqlConnection = null;
            aMsSqlCommand = null;

            if (!string.IsNullOrWhiteSpace(aDataSouce) && !string.IsNullOrWhiteSpace(aInitialCatalog) && !string.IsNullOrWhiteSpace(aUserId))
            {
                try
                {


                    SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder();
                    sqlConnectionStringBuilder.DataSource = aDataSouce;
                    sqlConnectionStringBuilder.InitialCatalog = aInitialCatalog;
                    sqlConnectionStringBuilder.UserID = aUserId;
                    sqlConnectionStringBuilder.Password = aPassword;
                    // Open throws if the server has not answered within 30 seconds, which the
                    // catch turns into false.
                    sqlConnectionStringBuilder.ConnectTimeout = 30;

                    aMsSqlConnection = new SqlConnection();
                    aMsSqlConnection.ConnectionString = sqlConnectionStringBuilder.ConnectionString;

                    aMsSqlConnection.Open();

                    if (!aCloseAndDispose)
                        aMsSqlCommand = aMsSqlConnection.CreateCommand();
                    else
                    {
                        aMsSqlConnection.Close();
                        aMsSqlConnection.Dispose();
                    }

                    wasSuccessFul = true;
                }
                catch (Exception e)
                {
                    ErrorLogger.StaticLogger.Log(ErrorLogLevel.Warning, "DatabaseTools.CreateMsSqlConnectionAndCommand()", "Could not establish MSSQL DBConnection", e);

                    wasSuccessFul = false;
                }
            }
            else
                wasSuccessFul = false;

            return wasSuccessFul;
        }
    }
}
