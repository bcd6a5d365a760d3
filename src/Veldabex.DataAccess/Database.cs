/*
 * Keeps process-wide SQL Server connection settings and database version state in static fields
 * and hands out connections built from them. The connection string is resolved lazily on first use
 * from, in order, a file named in app settings, the DefaultDB connection string or
 * VeldabexConfiguration, and an encrypted app setting; an encrypted source locks the string
 * against later overrides. The static constructor fetches the newest tblVersion row unless
 * DatabaseHelper.DoNotCheckDatabaseVersion was set first, and Check compares that version with a
 * list of compatible versions, recording a failure reason when none match. GetDatabaseTime
 * estimates the server clock from an offset refreshed at most once a minute under a lock.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Reflection;
using System.Data;
using System.IO;
using System.Dynamic;
using System.Runtime.InteropServices;
using Veldabex.ConfigurationSections;
using System.Configuration;

using log4net;

namespace Veldabex.DataAccess
{
    [ComVisible(true)]
    public class Database
    {
        #region logger

        private static readonly ILog log = LogManager.GetLogger(typeof(Database));

        #endregion

        #region DBAccess initialization

        /// <summary>
        /// Runs before the first use of any Database member, so
        /// DatabaseHelper.DoNotCheckDatabaseVersion must be set before then to skip the version
        /// query; fetching the version also loads the connection string from configuration. Static
        /// field initializers run before this body, so the values it sets are not reset afterwards.
        /// </summary>
        static Database()
        {
            if (!DatabaseHelper.DoNotCheckDatabaseVersion)
            {
                FetchDatabaseVersion();
            }
            // Lets Dapper map column names with underscores onto member names without them, for
            // example a first_name column onto FirstName.
            Dapper.DefaultTypeMap.MatchNamesWithUnderscores = true;
        }

        /// <summary>
        /// Null until first initialized and never set back to null, so configuration is read at
        /// most once per process even when no connection string was found.
        /// </summary>
        private static SqlConnectionStringBuilder _connectionStringBuilder = null;
        /// <summary>
        /// Null means no valid CommandTimeOut setting, in which case CommandTimeout returns 600.
        /// </summary>
        private static int? _commandTimeOut;
        /// <summary>
        /// Ensures the app setting is parsed only once, even when it is missing or invalid.
        /// </summary>
        private static bool _bolCommandTimeoutChecked = false;
        /// <summary>
        /// Set only by InitializeConnectionString when the string came from an encrypted source; it
        /// then blocks PushConnectionStringToBuild and SetConnectionStringProperty.
        /// </summary>
        private static bool _isUsingEncryptedConnectionString = false;

        //600 seconds
        private const int DEFAULTCOMMANDTIMEOUT = 600;

        /// <summary>
        /// Loads configuration first so the encrypted flag is known, throws
        /// InvalidOperationException if it is set, and otherwise replaces the whole connection
        /// string.
        /// </summary>
        public static void PushConnectionStringToBuild(string connectionString)
        {
            InitializeConnectionString();
            CheckEncryptedConnectionString();
            _connectionStringBuilder.ConnectionString = connectionString;
        }

        /// <summary>
        /// Decrypts the given text with the Krypto helper and stores the result as the connection
        /// string, creating the builder if needed; this method does not set the encrypted flag
        /// itself, only InitializeConnectionString does.
        /// </summary>
        public static void SetCryptedConnectionString(string cryptedConnectionString)
        {
            if (_connectionStringBuilder == null)
            {
                _connectionStringBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder();
            }

            Krypto kry = new Krypto();
            kry.Key = "CONNECTION_STRING_KEY_PLACEHOLDER";
            kry.Base64 = true;
            kry.KryptoServiceProvider = "TripleDES";
            kry.Source = cryptedConnectionString;
            kry.DecryptStringToString();
            _connectionStringBuilder.ConnectionString = kry.DecryptedString;
            kry.Dispose();
        }

        /// <summary>
        /// Reading is allowed even for an encrypted string; an unknown keyword makes the builder
        /// indexer throw ArgumentException.
        /// </summary>
        public static string GetConnectionStringProperty(string propertyName)
        {
            InitializeConnectionString();
            return _connectionStringBuilder[propertyName].ToString();
        }

        /// <summary>
        /// Changes one keyword, such as "Initial Catalog", and throws InvalidOperationException
        /// when an encrypted source is in use.
        /// </summary>
        public static void SetConnectionStringProperty(string propertyName, string value)
        {
            InitializeConnectionString();
            CheckEncryptedConnectionString();
            _connectionStringBuilder[propertyName] = value;
        }

        #region connectionstring encryption

        public static bool IsUsingEncryptedConnectionString
        {
            get { return _isUsingEncryptedConnectionString; }
        }

        private static void CheckEncryptedConnectionString()
        {
            if (IsUsingEncryptedConnectionString)
            {
                throw new InvalidOperationException("Application is configured with encrypted connection string - no override / read allowed!");
            }
        }

        #endregion

        /// <summary>
        /// Returns an empty string when no configuration supplied a connection string, which
        /// DBPresent and FetchDatabaseVersion treat as no database.
        /// </summary>
        public static string SqlConnString
        {
            get
            {
                InitializeConnectionString();
                return _connectionStringBuilder.ConnectionString;
            }
        }
        /// <summary>
        /// Returns the CommandTimeOut app setting when it parses as an int, otherwise 600 seconds.
        /// </summary>
        public static int CommandTimeout
        {
            get
            {
                InitializeCommandTimeout();
                if (_commandTimeOut.HasValue)
                    return _commandTimeOut.Value;
                else
                    return DEFAULTCOMMANDTIMEOUT;
            }
        }

        private static void InitializeCommandTimeout()
        {
            if (!_commandTimeOut.HasValue && !_bolCommandTimeoutChecked)
            {
                _bolCommandTimeoutChecked = true;
                int value;
                // An unparsable value such as "10s" leaves the timeout null so the default
                // applies, while a value such as "0" is taken as is.
                if (ConfigurationManager.AppSettings != null && 
                  ConfigurationManager.AppSettings["CommandTimeOut"] != null &&
                  Int32.TryParse(ConfigurationManager.AppSettings["CommandTimeOut"].ToString(), out value))
                {
                    _commandTimeOut = value;
                }
            }
        }

        /// <summary>
        /// Resolves the connection string once: a file named by the sqlconnstringfile setting wins,
        /// then a plaintext DefaultDB or VeldabexConfiguration string containing "server", and
        /// otherwise an encrypted value that is decrypted and marks the string as encrypted.
        /// </summary>
        private static void InitializeConnectionString()
        {
            InitializeCommandTimeout();

            if (_connectionStringBuilder == null)
            {
                string strStringFromFile = null;
                string fileName = ConfigurationManager.AppSettings["sqlconnstringfile"];
                if (!string.IsNullOrEmpty(fileName) && fileName.Trim() != string.Empty)
                {
                    // An unreadable or empty file yields null, so the lookup falls through to the
                    // configuration sources.
                    strStringFromFile = LoadStringFromFile(fileName);
                    if (!string.IsNullOrEmpty(strStringFromFile))
                    {
                        _connectionStringBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder();
                        _connectionStringBuilder.ConnectionString = strStringFromFile;
                    }
                }

                // first try web.config, then app.config if possible
                if (_connectionStringBuilder == null)
                {
                    // Created before any source is tried, so even a failed lookup leaves an empty
                    // builder and later calls do not retry.
                    _connectionStringBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder();
                    string connString = null;
                    // The first lookup throws when no DefaultDB entry exists; both that case and
                    // an empty value fall back to VeldabexConfiguration.ConnectionString, and a
                    // failure there leaves connString null.
                    try
                    {
                        // this 'try...catch' is a workround
                        // because the connection string name is hard coded in VeldabexConfiguration.ConnectionString
                        connString = ConfigurationManager.ConnectionStrings["DefaultDB"].ConnectionString;
                        if (string.IsNullOrEmpty(connString))
                        {
                            connString = VeldabexConfiguration.ConnectionString;
                        }
                    }
                    catch
                    {
                        // hope app.config can help
                        try
                        {
                            connString = VeldabexConfiguration.ConnectionString;
                        }
                        catch
                        {
                        }
                    }

                    string cryptedSqlConnString = ConfigurationManager.AppSettings["cryptedsqlconnstring"];

                    if (String.IsNullOrEmpty(connString) && String.IsNullOrEmpty(cryptedSqlConnString))
                    {
                        log.Info("Configuration does not have any connection string, or no configuration available!");
                    }
                    else
                    {
                        // A plaintext string is recognized by containing "server" in any case, for
                        // example one starting "Server=", and is used only when no
                        // cryptedsqlconnstring setting exists.
                        if (String.IsNullOrEmpty(cryptedSqlConnString) && connString.ToLower().Contains("server"))
                        {
                            _connectionStringBuilder.ConnectionString = connString;
                        }
                        else
                        {
                            // Without a separate encrypted setting, a connection string lacking
                            // "server" is itself treated as encrypted text; an explicit
                            // cryptedsqlconnstring setting always takes precedence over
                            // connString.
                            if (String.IsNullOrEmpty(cryptedSqlConnString) && !String.IsNullOrEmpty(connString))
                            {
                                cryptedSqlConnString = connString;
                            }
                            SetCryptedConnectionString(cryptedSqlConnString);
                            _isUsingEncryptedConnectionString = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the first line of a file in the executing assembly's code base directory, trimmed;
        /// any failure, including a missing or empty file, returns null instead of throwing.
        /// </summary>
        public static string LoadStringFromFile(string filename)
        {
            string strResults = null;

            StreamReader objReader = null;
            try
            {
                // CodeBase is a URI, so GetDirectoryName yields a path such as "file:\C:\app",
                // which is trimmed to "C:\app\" before File.OpenText can use it.
                String assemblyLocationPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
                if (assemblyLocationPath.StartsWith("file:\\"))
                {
                    assemblyLocationPath = assemblyLocationPath.Remove(0, 6); // otherwise Directory.Exists / File.Exists doesn't work
                }
                if (!assemblyLocationPath.EndsWith("\\"))
                {
                    assemblyLocationPath += "\\";
                }
                objReader = File.OpenText(assemblyLocationPath + filename.Trim());
                string tmpResult = objReader.ReadLine().Trim();
                if (!string.IsNullOrEmpty(tmpResult))
                {
                    strResults = tmpResult;
                }
            }
            catch
            {
                // do nothing
            }
            finally
            {
                if (objReader != null)
                    objReader.Close();
            }

            return strResults;
        }

        /// <summary>
        /// Overwrites the connection string without the encryption check and does not refetch the
        /// version itself.
        /// </summary>
        public static void SetSqlConnectionStringForTesting(string testSqlConnString)
        {
            if (_connectionStringBuilder == null)
            {
                _connectionStringBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder();
            }
            _connectionStringBuilder.ConnectionString = testSqlConnString;
        }
        #endregion

        #region dbversion

        /// <summary>
        /// Newest version string from tblVersion, or null while it could not be read.
        /// </summary>
        private static string dbVersion = null;
        private static DateTime? dbUpdatedDate = null;
        /// <summary>
        /// Once true it stays true, so Check returns true at once on later calls.
        /// </summary>
        private static bool dbOK = false;
        /// <summary>
        /// Holds the latest error text from version fetching, Check or GetDatabaseTime, replaced
        /// each time.
        /// </summary>
        private static string failureReason = "";

        /// <summary>
        /// Opens its own connection and stores the highest version in tblVersion with its modified
        /// date; an empty connection string counts as success, and errors go into failureReason
        /// instead of being thrown.
        /// </summary>
        public static void FetchDatabaseVersion()
        {

            SqlConnection sqlCon = null;
            SqlCommand sqlCom = null;
            SqlDataReader sqlRead = null;

            if (SqlConnString == "")
            {
                dbOK = true; // no database is fine too
            }
            else
            {
                try
                {
                    sqlCon = new SqlConnection(SqlConnString);
                    sqlCon.Open();
                }
                catch (System.Exception ex)
                {
                    failureReason = ex.ToString();
                    return;
                }
                try
                {
                    // The query splits each version at the dots through XML and sorts numerically
                    // by major, minor, patch and an optional fourth part defaulting to 0, so
                    // "10.0.0" ranks above "9.9.9" where a text sort would not.
                    sqlCom = new SqlCommand(@";WITH SplitXml
AS
(
    SELECT
        [version]
        ,CAST('<x>' + REPLACE(version, '.', '</x><x>') + '</x>' AS XML) AS Parts
        ,modified
    FROM tblVersion
),
SplitIntegers AS
(
    SELECT
        [version]
        ,modified
        ,CAST(Parts.value(N'/x[1]', 'varchar(10)') AS INT) [Major]
        ,CAST(Parts.value(N'/x[2]', 'varchar(10)') AS INT) AS [Minor]
        ,CAST(Parts.value(N'/x[3]', 'varchar(10)') AS INT) AS [Patch] 
        ,ISNULL(CAST(Parts.value(N'/x[4]', 'varchar(10)') AS INT), 0) AS [SR] 
    FROM
        SplitXml
)
SELECT TOP 1
    [version],
    modified
FROM
    SplitIntegers
ORDER BY
    [Major] DESC,
    [Minor] DESC,
    [Patch] DESC,
    [SR] DESC;", sqlCon);
                    sqlRead = sqlCom.ExecuteReader();
                    if (sqlRead.Read())
                    {
                        dbVersion = sqlRead.GetString(0);
                        dbUpdatedDate = sqlRead.GetDateTime(1);
                    }
                    else
                    {
                        failureReason = "In der Tabelle 'tblVersion' ist keine Versionsnummer gespeichert.";
                    }
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    // error 208 = invalid object name 'tblVersion'
                    if (ex.Number == 208)
                    {
                        dbVersion = "4.0.0.0";
                    }
                    else
                    {
                        failureReason = ex.ToString();
                    }
                    return;
                }
                catch (System.Exception ex)
                {
                    failureReason = ex.ToString();
                    return;
                }
                finally
                {
                    if (sqlRead != null)
                    {
                        sqlRead.Close();
                    }
                    if (sqlCom != null)
                    {
                        sqlCom.Dispose();
                    }
                    sqlCon.Close();
                }
            }
        }
        private static string ReformatVersion(string version)
        {
            if (version == null)
            {
                throw new System.Exception("the version string is empty");
            }
            try
            {
                string[] parts = version.Split('.');
                if (parts.GetLength(0) < 3)
                {
                    throw new System.Exception();
                }
                foreach (string number in parts)
                {
                    int.Parse(number);
                }

                return parts[0].ToString() + "." + parts[1].ToString() + "." + parts[2].ToString();
            }
            catch
            {
                throw new System.Exception(string.Format("'{0}' is an incorrect db version string", version));
            }
        }

        public static bool Check(string[] compatibleDBVersions)
        {
            if (dbOK)
                return dbOK;
            if (dbVersion != null && dbVersion != "0.0.0.0")
            {
                string dbVersionDB = ReformatVersion(dbVersion);
                foreach (string dbVersionBO in compatibleDBVersions)
                {
                    if (ReformatVersion(dbVersionBO).Equals(dbVersionDB))
                    {
                        dbOK = true;
                        return dbOK;
                    }
                    else
                    {
                        failureReason = "Die Version '" + dbVersion + "' der Datenbank ist inkompatibel zur Version der Business Objekte (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + "), welche die Version " + dbVersionBO + " benötigt.";
                    }
                }
            }
            return dbOK;
        }

        /// <summary>
        /// Only tests for a non-empty connection string and does not contact the server.
        /// </summary>
        public static bool DBPresent
        {
            get
            {
                if (SqlConnString != "")
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Retries the fetch while no version is known, so it may open a connection and can still
        /// return null.
        /// </summary>
        public static string DBVersion
        {
            get
            {
                if (String.IsNullOrEmpty(dbVersion))
                {
                    FetchDatabaseVersion();
                }
                return dbVersion;
            }
        }

        /// <summary>
        /// Retries the fetch while no date is known; if none gets set, as with a missing tblVersion
        /// table, reading Value throws InvalidOperationException.
        /// </summary>
        public static DateTime DBUpdatedDate
        {
            get
            {
                if (!dbUpdatedDate.HasValue)
                {
                    FetchDatabaseVersion();
                }
                return dbUpdatedDate.Value;
            }
        }

        public static bool DBOk
        {
            get { return dbOK; }
        }

        public static string FailureReason
        {
            get { return failureReason; }
        }

        #endregion

        #region create a database connection

        /// <summary>
        /// Returns an unopened connection and throws when no connection string is configured; the
        /// StateChange handler is attached only when UseSqlSetOptions is on.
        /// </summary>
        public static SqlConnection CreateConnection()
        {
            if (!DBPresent)
            {
                throw new System.Exception("database is not present");
            }
            SqlConnection conn = new SqlConnection(SqlConnString);
            if (VeldabexConfiguration.ServerEnvironment.UseSqlSetOptions.Boolean)
            {
                conn.StateChange += new StateChangeEventHandler(Veldabex.DataAccess.DbAccess.SqlConnection_StateChange);
            }

            return conn;
        }

        #endregion

        #region apply filter with wildcard

        /// <summary>
        /// modify search term with '%' wildcard
        /// </summary>
        /// <param name="searchTerm"></param>
        /// <returns></returns>
        public static string GetSearchFilter(string searchTerm)
        {
            // Empty input or a lone "%" means no filter and returns null, a term already
            // containing "%" is kept as given, and anything else is wrapped, so "abc" becomes
            // "%abc%".
            if (string.IsNullOrEmpty(searchTerm) || searchTerm.Equals("%"))
            {
                return null;
            }
            if (searchTerm.Contains("%"))
            {
                return searchTerm;
            }
            return string.Format("%{0}%", searchTerm);
        }

        #endregion

        #region shared SQL database time

        /// <summary>
        /// Offset of the database clock from the local clock, added to local time on each call;
        /// zero until the first successful query.
        /// </summary>
        private static TimeSpan _iisSqlTimeSpan = new TimeSpan();

        private static DateTime _sqlTime;
        /// <summary>
        /// Local time of the last successful query; its default minimum value makes the first call
        /// query the database.
        /// </summary>
        private static DateTime _iisTime;
        /// <returns>approximated current time in the database</returns>
        public static DateTime GetDatabaseTime()
        {
            // With no connection string the local time is returned unchanged.
            if (String.IsNullOrEmpty(SqlConnString))
            {
                return DateTime.Now;
            }
            // Keeps concurrent callers from refreshing the shared offset and timestamps at the
            // same time.
            lock (_lockedObject)
            {
                DateTime iisNow = DateTime.Now;
                // Refreshes only when more than 60 seconds have passed since the last successful
                // query; a failure leaves _iisTime unchanged, so the next call tries again.
                if (iisNow.Subtract(_iisTime).TotalSeconds > 60)
                {
                    SqlConnection conn = null;
                    SqlCommand comm = null;
                    SqlDataReader reader = null;
                    try
                    {
                        conn = new SqlConnection(SqlConnString);
                        conn.Open();
                        comm = new SqlCommand("SELECT GETDATE()", conn);
                        reader = comm.ExecuteReader();
                        if (reader.Read())
                        {
                            _sqlTime = reader.GetDateTime(0);
                        }

                        // If the query returned no row, the previous _sqlTime is used for the new
                        // offset.
                        _iisSqlTimeSpan = _sqlTime.Subtract(iisNow);
                        _iisTime = iisNow;
                    }
                    catch (System.Exception exc)
                    {
                        log.Error("Get database time failed!", exc);
                        failureReason = exc.ToString();
                    }
                    finally
                    {
                        if (reader != null)
                        {
                            reader.Close();
                        }
                        if (comm != null)
                        {
                            comm.Dispose();
                        }
                        conn.Close();
                    }
                }

                // For example, a local time of 10:00:00 with an offset of +2 seconds gives
                // 10:00:02, and later calls within the minute shift by the local time elapsed.
                return iisNow.Add(_iisSqlTimeSpan);
            }
        }

        /// <summary>
        /// Declared after its use, but as a static initializer it is set before the static
        /// constructor runs, so it is never null when locked.
        /// </summary>
        private static object _lockedObject = new object();
        #endregion
    }
}
