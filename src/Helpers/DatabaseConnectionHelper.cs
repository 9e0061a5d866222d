/*
 * Resolves, normalizes, tests and prepares SQL Server connection strings for the app's database,
 * covering LocalDB, instances on this machine and remote servers. Connection strings go through
 * NormalizeConnectionString before TestConnection and EnsureDatabaseReady use them. When the data
 * source is LocalDB, both of those start it through the SqlLocalDB.exe tool, then connect to
 * master to check for the database before opening the target itself. InitializeOnStartup ties
 * these together: it runs the data initializer with the saved settings and, only on a first run
 * that fails, tries LocalDB and discovered local instances in turn and saves the first that
 * connects. Failures mostly become return values or friendly messages; EnsureDatabaseReady is the
 * method that throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Data.SqlClient;

namespace Rooms.Helpers
{
    public static class DatabaseConnectionHelper
    {
        public const string DefaultDatabaseName = "RoomsBookingDB";
        public const string DefaultLocalDbServer = @"(localdb)\MSSQLLocalDB";
        public const string DefaultSqlExpressServer = @".\SQLEXPRESS";

        /// <summary>
        /// Matches on the prefix only and ignores case, so "(LocalDB)\Dev" and
        /// "(localdb)\MSSQLLocalDB" both count; a null or blank value yields false.
        /// </summary>
        public static bool IsLocalDbServer(string dataSource)
        {
            if (string.IsNullOrWhiteSpace(dataSource)) return false;
            return dataSource.Trim().StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// LocalDB counts as local. For anything else, only the host part is compared with the
        /// loopback names and this machine's name.
        /// </summary>
        public static bool IsLocalMachineServer(string dataSource)
        {
            if (string.IsNullOrWhiteSpace(dataSource)) return false;
            string ds = dataSource.Trim();
            if (IsLocalDbServer(ds)) return true;

            string host = ds.Split('\\')[0].Split(',')[0].Trim();
            return host.Equals(".", StringComparison.OrdinalIgnoreCase) ||
                   host.Equals("(local)", StringComparison.OrdinalIgnoreCase) ||
                   host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                   host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                   host.Equals(System.Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// LocalDB is checked before the broader local test, because IsLocalMachineServer also
        /// returns true for LocalDB sources. An empty or unparsable string falls back to LocalDb.
        /// </summary>
        public static SqlEngineMode DetectModeFromConnectionString(string connStr)
        {
            if (string.IsNullOrWhiteSpace(connStr)) return SqlEngineMode.LocalDb;
            try
            {
                var builder = new SqlConnectionStringBuilder(connStr);
                if (IsLocalDbServer(builder.DataSource)) return SqlEngineMode.LocalDb;
                if (IsLocalMachineServer(builder.DataSource)) return SqlEngineMode.LocalSqlServer;
                return SqlEngineMode.RemoteSqlServer;
            }
            catch
            {
                return SqlEngineMode.LocalDb;
            }
        }

        /// <summary>
        /// Reads the catalog from the locally saved connection string. Any failure to load or
        /// parse, or a blank catalog, gives DefaultDatabaseName.
        /// </summary>
        public static string GetCurrentDatabaseName()
        {
            try
            {
                var localCfg = SettingsManager.LoadLocal();
                var builder = new SqlConnectionStringBuilder(localCfg.DbConnectionString);
                if (!string.IsNullOrWhiteSpace(builder.InitialCatalog))
                    return builder.InitialCatalog.Trim();
            }
            catch { }
            return DefaultDatabaseName;
        }

        /// <summary>
        /// Windows authentication, no encryption, a 6 s connect timeout and one retry after 1 s. A
        /// blank name becomes the default database.
        /// </summary>
        public static string BuildDefaultLocalDbConnectionString(string dbName = DefaultDatabaseName)
        {
            return new SqlConnectionStringBuilder
            {
                DataSource = DefaultLocalDbServer,
                InitialCatalog = string.IsNullOrWhiteSpace(dbName) ? DefaultDatabaseName : dbName.Trim(),
                IntegratedSecurity = true,
                TrustServerCertificate = true,
                Encrypt = false,
                MultipleActiveResultSets = false,
                ConnectTimeout = 6,
                ConnectRetryCount = 1,
                ConnectRetryInterval = 1
            }.ConnectionString;
        }

        /// <summary>
        /// Uses the same options as the LocalDB builder but for a local instance, and falls back to
        /// the SQL Express instance name when the server is blank.
        /// </summary>
        public static string BuildLocalSqlConnectionString(string serverInstance, string dbName = DefaultDatabaseName)
        {
            return new SqlConnectionStringBuilder
            {
                DataSource = string.IsNullOrWhiteSpace(serverInstance) ? DefaultSqlExpressServer : serverInstance.Trim(),
                InitialCatalog = string.IsNullOrWhiteSpace(dbName) ? DefaultDatabaseName : dbName.Trim(),
                IntegratedSecurity = true,
                TrustServerCertificate = true,
                Encrypt = false,
                MultipleActiveResultSets = false,
                ConnectTimeout = 6,
                ConnectRetryCount = 1,
                ConnectRetryInterval = 1
            }.ConnectionString;
        }

        /// <summary>
        /// Fills in defaults and forces the options the rest of this class relies on, then returns
        /// the rebuilt string. The builder throws on malformed input, and callers catch that. An
        /// override database beats the string's own catalog, which is how master connections are
        /// derived from the target string.
        /// </summary>
        public static string NormalizeConnectionString(string rawConnStr, int? connectTimeoutSeconds = null, string overrideDatabase = null)
        {
            if (string.IsNullOrWhiteSpace(rawConnStr))
                rawConnStr = BuildDefaultLocalDbConnectionString();

            var builder = new SqlConnectionStringBuilder(rawConnStr);
            if (string.IsNullOrWhiteSpace(builder.DataSource))
                builder.DataSource = DefaultLocalDbServer;

            if (!string.IsNullOrWhiteSpace(overrideDatabase))
                builder.InitialCatalog = overrideDatabase;
            else if (string.IsNullOrWhiteSpace(builder.InitialCatalog))
                builder.InitialCatalog = DefaultDatabaseName;

            builder.MultipleActiveResultSets = false;

            // Both flags are computed on the final data source. A LocalDB source sets both, so it
            // gets TrustServerCertificate, Encrypt off and the local retry and timeout values.
            bool localDb = IsLocalDbServer(builder.DataSource);
            bool localSql = IsLocalMachineServer(builder.DataSource);

            if (localSql)
            {
                // Instances on this machine typically use self-signed certificates
                builder.TrustServerCertificate = true;
            }

            if (localDb)
            {
                // LocalDB does not support SSL/TLS natively, so we MUST disable Encrypt
                builder.Encrypt = false;
            }

            builder.ConnectRetryCount = 1;
            // Local servers retry after 1 s, all others after 2 s.
            builder.ConnectRetryInterval = localSql ? 1 : 2;

            // An explicit timeout always wins. Otherwise zero, a negative value or 15 (the
            // builder's default) is treated as unset and becomes 6 s for local servers or 10 s for
            // others, while any other stored value is kept. Example: "Server=db01" with no Connect
            // Timeout reads as 15 and becomes 10.
            if (connectTimeoutSeconds.HasValue)
            {
                builder.ConnectTimeout = connectTimeoutSeconds.Value;
            }
            else if (builder.ConnectTimeout <= 0 || builder.ConnectTimeout == 15)
            {
                // Fast response timeout for detecting offline database
                builder.ConnectTimeout = localSql ? 6 : 10;
            }

            return builder.ConnectionString;
        }

        /// <summary>
        /// Looks first in each subfolder of Program Files\Microsoft SQL Server, visited in
        /// descending string order, for Tools\Binn\SqlLocalDB.exe, then in each PATH entry. Returns
        /// null if nothing is found or the search throws.
        /// </summary>
        public static string FindSqlLocalDbExe()
        {
            try
            {
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string sqlDir = Path.Combine(programFiles, "Microsoft SQL Server");
                if (Directory.Exists(sqlDir))
                {
                    var dirs = Directory.GetDirectories(sqlDir).OrderByDescending(d => d).ToList();
                    foreach (var dir in dirs)
                    {
                        string candidate = Path.Combine(dir, "Tools", "Binn", "SqlLocalDB.exe");
                        if (File.Exists(candidate)) return candidate;
                    }
                }

                string envPath = Environment.GetEnvironmentVariable("PATH");
                if (!string.IsNullOrEmpty(envPath))
                {
                    foreach (var p in envPath.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // A bad PATH entry is skipped by this inner catch without ending the scan.
                        try
                        {
                            string cand = Path.Combine(p.Trim(), "SqlLocalDB.exe");
                            if (File.Exists(cand)) return cand;
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Installation is judged only by finding the executable, so each call repeats the
        /// directory and PATH scan.
        /// </summary>
        public static bool IsLocalDbInstalled()
        {
            return FindSqlLocalDbExe() != null;
        }

        /// <summary>
        /// Drives SqlLocalDB.exe and may first stop (with -k) and delete the instance when
        /// recreateIfCorrupted is set. An info query that fails or reports the instance missing
        /// leads to create with -s, and the method returns true after running it. A stopped
        /// instance is started; if that start fails and no recreate was requested, the instance is
        /// deleted and recreated, and the result is that create's exit code. When
        /// recreateIfCorrupted is true, a failed start falls through to return true. False comes
        /// from a missing tool, an escaped exception or that recreate path.
        /// </summary>
        public static bool EnsureLocalDbStarted(string instanceName = "MSSQLLocalDB", bool recreateIfCorrupted = false)
        {
            string exePath = FindSqlLocalDbExe();
            if (string.IsNullOrEmpty(exePath)) return false;
            // Quotes are stripped because every tool argument below wraps the name in double
            // quotes.
            instanceName = (instanceName ?? string.Empty).Replace("\"", string.Empty);

            try
            {
                if (recreateIfCorrupted)
                {
                    RunProcessCapture(exePath, $"stop \"{instanceName}\" -k", 5000);
                    RunProcessCapture(exePath, $"delete \"{instanceName}\"", 5000);
                }

                var infoRes = RunProcessCapture(exePath, $"info \"{instanceName}\"", 6000);
                int exitCode = infoRes.ExitCode;
                string output = infoRes.Output;

                if (exitCode != 0 || output.Contains("doesn't exist", StringComparison.OrdinalIgnoreCase) || output.Contains("does not exist", StringComparison.OrdinalIgnoreCase))
                {
                    RunProcessCapture(exePath, $"create \"{instanceName}\" -s", 12000);
                    return true;
                }

                // The running state is read from the info text: output without "Running" leads to
                // a start.
                if (!output.Contains("Running", StringComparison.OrdinalIgnoreCase))
                {
                    int startExit = RunProcessCapture(exePath, $"start \"{instanceName}\"", 12000).ExitCode;
                    if (startExit != 0 && !recreateIfCorrupted)
                    {
                        // If start failed, try recreating
                        RunProcessCapture(exePath, $"delete \"{instanceName}\"", 5000);
                        return RunProcessCapture(exePath, $"create \"{instanceName}\" -s", 12000).ExitCode == 0;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs a tool hidden with both streams redirected and returns its exit code with stdout
        /// and stderr joined by a newline. Both streams are read to the end before waiting, so the
        /// timeout only bounds the wait after output closes. An exit code of -1 means the process
        /// did not start, had not exited in time or threw; in the last case the output is the
        /// exception message.
        /// </summary>
        private static (int ExitCode, string Output) RunProcessCapture(string fileName, string arguments, int timeoutMs)
        {
            try
            {
                using var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                });
                if (proc == null) return (-1, string.Empty);
                string stdout = proc.StandardOutput.ReadToEnd();
                string stderr = proc.StandardError.ReadToEnd();
                proc.WaitForExit(timeoutMs);
                return (proc.HasExited ? proc.ExitCode : -1, stdout + "\n" + stderr);
            }
            catch (Exception ex)
            {
                return (-1, ex.Message);
            }
        }

        /// <summary>
        /// Collects server names to offer as choices, comparing names case-insensitively so each
        /// appears once. The order is: LocalDB when installed and requested, registry instance
        /// names, then installed SQL Server services. The default instance MSSQLSERVER maps to
        /// "localhost" and a named one such as SQLEXPRESS to ".\SQLEXPRESS". Errors are swallowed
        /// per source.
        /// </summary>
        public static List<string> DiscoverLocalSqlInstances(bool includeLocalDb = true)
        {
            var instances = new List<string>();
            void AddUnique(string val)
            {
                if (!string.IsNullOrWhiteSpace(val) && !instances.Any(x => x.Equals(val, StringComparison.OrdinalIgnoreCase)))
                    instances.Add(val);
            }

            if (includeLocalDb && IsLocalDbInstalled())
                AddUnique(DefaultLocalDbServer);

            // Both registry views are read because 32-bit and 64-bit installations register in
            // different views; names found in both are dropped by AddUnique.
            var views = new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 };
            foreach (var view in views)
            {
                try
                {
                    using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view);
                    using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                    if (key != null)
                    {
                        foreach (string name in key.GetValueNames())
                        {
                            if (string.Equals(name, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
                                AddUnique("localhost");
                            else if (!string.IsNullOrWhiteSpace(name))
                                AddUnique(@".\" + name);
                        }
                    }
                }
                catch { }
            }

            try
            {
                using var svcKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
                if (svcKey != null)
                {
                    foreach (string svcName in svcKey.GetSubKeyNames())
                    {
                        if (string.Equals(svcName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
                            AddUnique("localhost");
                        else if (svcName.StartsWith("MSSQL$", StringComparison.OrdinalIgnoreCase))
                        {
                            string inst = svcName.Substring("MSSQL$".Length);
                            if (!string.IsNullOrWhiteSpace(inst)) AddUnique(@".\" + inst);
                        }
                    }
                }
            }
            catch { }

            // When no entry besides LocalDB was found, the defaults are added anyway, so the list
            // is never empty. Example: a machine with only LocalDB yields
            // "(localdb)\MSSQLLocalDB", ".\SQLEXPRESS", "localhost".
            if (!instances.Any(x => !IsLocalDbServer(x)))
            {
                AddUnique(DefaultSqlExpressServer);
                AddUnique("localhost");
            }

            return instances;
        }

        /// <summary>
        /// Starts the engine behind a server name: LocalDB through EnsureLocalDbStarted with
        /// recreate, anything else through the Windows service derived from the instance part.
        /// Example: "PC1\SQLEXPRESS,1433" gives instance "SQLEXPRESS" and service
        /// "MSSQL$SQLEXPRESS"; no backslash, or the instance "MSSQLSERVER", gives "MSSQLSERVER".
        /// </summary>
        public static (bool Success, string Message) TryStartLocalSqlService(string serverInput)
        {
            try
            {
                string ds = (serverInput ?? string.Empty).Trim();
                if (IsLocalDbServer(ds))
                {
                    // With no backslash the default LocalDB instance is used; "(localdb)\Dev"
                    // yields "Dev".
                    string instName = ds.Contains('\\') ? ds.Split('\\')[1] : "MSSQLLocalDB";
                    return EnsureLocalDbStarted(instName, true)
                        ? (true, $"LocalDB instance '{instName}' is started and ready.")
                        : (false, "SQL Server LocalDB is not installed on this PC. Please install SqlLocalDB.msi or switch to MSSQL Server.");
                }

                string svcName = "MSSQLSERVER";
                if (ds.Contains('\\'))
                {
                    string inst = ds.Split('\\')[1].Split(',')[0].Trim().Replace("\"", string.Empty);
                    if (!string.IsNullOrWhiteSpace(inst) && !inst.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
                        svcName = "MSSQL$" + inst;
                }

                // net start runs through the shell with the runas verb so Windows asks for
                // elevation, and a refused prompt throws into the failure message. The exit code
                // is not read and the wait is capped at 15 s, so success only means the request
                // was made.
                using var starter = Process.Start(new ProcessStartInfo
                {
                    FileName = "net",
                    Arguments = $"start \"{svcName}\"",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true
                });
                starter?.WaitForExit(15000);
                return (true, $"Requested Windows to start SQL service '{svcName}'. Click Test Connection to verify.");
            }
            catch (Exception ex)
            {
                return (false, $"Could not start SQL service: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks a connection string without changing the server. It normalizes the string with
        /// the given timeout, starts LocalDB if needed, then connects to master to see whether the
        /// database exists. An existing database is also opened directly; a missing one still
        /// counts as success because EnsureDatabaseReady can create it. If master throws a
        /// SqlException, the target is opened directly instead, so a login that can open only that
        /// database still passes. Parse and other errors yield an "Invalid connection settings"
        /// result carrying the raw string.
        /// </summary>
        public static ConnectionTestResult TestConnection(string rawConnStr, int timeoutSeconds = 5)
        {
            try
            {
                string normalized = NormalizeConnectionString(rawConnStr, timeoutSeconds);
                var builder = new SqlConnectionStringBuilder(normalized);
                string dbName = string.IsNullOrWhiteSpace(builder.InitialCatalog) ? DefaultDatabaseName : builder.InitialCatalog;

                if (IsLocalDbServer(builder.DataSource))
                {
                    string inst = builder.DataSource.Contains('\\') ? builder.DataSource.Split('\\')[1] : "MSSQLLocalDB";
                    if (!IsLocalDbInstalled())
                    {
                        return new ConnectionTestResult
                        {
                            Success = false,
                            NormalizedConnectionString = normalized,
                            Message = "SQL Server LocalDB is not installed on this PC. Choose 'Local MSSQL Server' if you have SQL Express/MSSQL installed, or install SqlLocalDB."
                        };
                    }
                    // The result is ignored here; if LocalDB could not start, the connection
                    // attempt below reports the error.
                    EnsureLocalDbStarted(inst, false);
                }

                string masterConn = NormalizeConnectionString(normalized, timeoutSeconds, overrideDatabase: "master");
                try
                {
                    using var conn = new SqlConnection(masterConn);
                    conn.Open();

                    bool dbExists = false;
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandTimeout = 5;
                        cmd.CommandText = "SELECT CASE WHEN DB_ID(@db) IS NOT NULL THEN 1 ELSE 0 END";
                        cmd.Parameters.AddWithValue("@db", dbName);
                        dbExists = Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                    }

                    if (dbExists)
                    {
                        using var directConn = new SqlConnection(normalized);
                        directConn.Open();
                        return new ConnectionTestResult
                        {
                            Success = true,
                            DatabaseExists = true,
                            NormalizedConnectionString = normalized,
                            Message = $"✅ Connected successfully! Database '{dbName}' is online and ready."
                        };
                    }
                    else
                    {
                        return new ConnectionTestResult
                        {
                            Success = true,
                            DatabaseExists = false,
                            NormalizedConnectionString = normalized,
                            Message = $"✅ Connected to SQL Server! Database '{dbName}' will be created automatically when you click Save & Connect."
                        };
                    }
                }
                catch (SqlException sqlEx)
                {
                    try
                    {
                        using var directConn = new SqlConnection(normalized);
                        directConn.Open();
                        return new ConnectionTestResult
                        {
                            Success = true,
                            DatabaseExists = true,
                            NormalizedConnectionString = normalized,
                            Message = $"✅ Connected directly to database '{dbName}'!"
                        };
                    }
                    catch
                    {
                        return new ConnectionTestResult
                        {
                            Success = false,
                            NormalizedConnectionString = normalized,
                            Message = FormatFriendlySqlError(sqlEx, builder.DataSource)
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                return new ConnectionTestResult
                {
                    Success = false,
                    NormalizedConnectionString = rawConnStr ?? string.Empty,
                    Message = $"Invalid connection settings: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Makes sure the target database exists and can be opened, and throws
        /// InvalidOperationException with a friendly message when master cannot be reached. A first
        /// direct open returns early in the common case. For LocalDB, error 50 or a message
        /// mentioning LocalDB recreates the instance, and any other open failure simply falls
        /// through. It then connects to master, creates or attaches the database if it is absent,
        /// waits for it to come online and clears pools; the final open lets any remaining problem
        /// surface as an exception.
        /// </summary>
        public static void EnsureDatabaseReady(string rawConnStr)
        {
            string normalized = NormalizeConnectionString(rawConnStr, 6);
            var builder = new SqlConnectionStringBuilder(normalized);
            string dbName = string.IsNullOrWhiteSpace(builder.InitialCatalog) ? DefaultDatabaseName : builder.InitialCatalog;
            // Closing brackets are doubled so the name can sit inside [...] in CREATE DATABASE:
            // "My]DB" becomes "My]]DB". String literals instead double single quotes.
            string safeDbIdentifier = dbName.Replace("]", "]]");
            bool localDb = IsLocalDbServer(builder.DataSource);

            if (localDb)
            {
                string inst = builder.DataSource.Contains('\\') ? builder.DataSource.Split('\\')[1] : "MSSQLLocalDB";
                if (!IsLocalDbInstalled())
                    throw new InvalidOperationException("SQL Server LocalDB is not installed on this PC.");
                EnsureLocalDbStarted(inst, false);
            }

            try
            {
                using var conn = new SqlConnection(normalized);
                conn.Open();
                return;
            }
            catch (SqlException ex) when (localDb && (ex.Number == 50 || ex.Message.Contains("LocalDB", StringComparison.OrdinalIgnoreCase)))
            {
                EnsureLocalDbStarted(builder.DataSource.Contains('\\') ? builder.DataSource.Split('\\')[1] : "MSSQLLocalDB", true);
            }
            catch { }

            string masterConn = NormalizeConnectionString(normalized, connectTimeoutSeconds: 6, overrideDatabase: "master");
            using (var conn = new SqlConnection(masterConn))
            {
                try
                {
                    conn.Open();
                }
                catch (SqlException sqlEx)
                {
                    throw new InvalidOperationException(FormatFriendlySqlError(sqlEx, builder.DataSource), sqlEx);
                }

                bool exists = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandTimeout = 8;
                    cmd.CommandText = "SELECT CASE WHEN DB_ID(@db) IS NOT NULL THEN 1 ELSE 0 END";
                    cmd.Parameters.AddWithValue("@db", dbName);
                    exists = Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                }

                if (!exists)
                {
                    if (localDb)
                    {
                        CreateOrAttachLocalDbDatabase(conn, dbName, safeDbIdentifier);
                    }
                    else
                    {
                        using var createCmd = conn.CreateCommand();
                        createCmd.CommandTimeout = 30;
                        // The DB_ID guard keeps the create harmless if the database appeared after
                        // the existence check.
                        createCmd.CommandText = $"IF DB_ID(N'{dbName.Replace("'", "''")}') IS NULL CREATE DATABASE [{safeDbIdentifier}];";
                        createCmd.ExecuteNonQuery();
                    }

                    // Polls sys.databases every 250 ms for up to 20 tries, about 5 s, until state
                    // reads 0 (ONLINE). If it never does, the loop just ends and the final open
                    // decides the outcome.
                    for (int waitTry = 0; waitTry < 20; waitTry++)
                    {
                        using var waitCmd = conn.CreateCommand();
                        waitCmd.CommandText = "SELECT state FROM sys.databases WHERE name = @db";
                        waitCmd.Parameters.AddWithValue("@db", dbName);
                        object stateVal = waitCmd.ExecuteScalar();
                        if (stateVal != null && stateVal != DBNull.Value && Convert.ToInt32(stateVal) == 0)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(250);
                    }

                    // Clears every pool, so the opens that follow set up new physical connections.
                    SqlConnection.ClearAllPools();
                }
            }

            using var targetConn = new SqlConnection(normalized);
            targetConn.Open();
        }

        /// <summary>
        /// Reattaches existing files from the app data folder first, then from the user profile.
        /// Only if neither has an .mdf is a new database created in the app data folder. A missing
        /// .ldf is rebuilt with ATTACH_REBUILD_LOG. A failed attach is thrown, never replaced by a new
        /// database.
        /// </summary>
        private static void CreateOrAttachLocalDbDatabase(SqlConnection masterConn, string dbName, string safeDbIdentifier)
        {
            // Both candidate .mdf paths are computed before the try because the catch filter
            // checks them.
            string mdfPath = Path.Combine(LocalDbDataFolder, dbName + ".mdf");
            string userMdf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), dbName + ".mdf");
            try
            {
                Directory.CreateDirectory(LocalDbDataFolder);
                string ldfPath = Path.Combine(LocalDbDataFolder, dbName + "_log.ldf");

                // Single quotes are doubled because paths and names are embedded in N'...'
                // literals.
                string escapedMdf = mdfPath.Replace("'", "''");
                string escapedLdf = ldfPath.Replace("'", "''");
                string escapedDb = dbName.Replace("'", "''");

                if (File.Exists(mdfPath))
                {
                    using var attachCmd = masterConn.CreateCommand();
                    attachCmd.CommandTimeout = 30;
                    if (File.Exists(ldfPath))
                    {
                        attachCmd.CommandText = $"CREATE DATABASE [{safeDbIdentifier}] ON (FILENAME = N'{escapedMdf}'), (FILENAME = N'{escapedLdf}') FOR ATTACH;";
                    }
                    else
                    {
                        attachCmd.CommandText = $"CREATE DATABASE [{safeDbIdentifier}] ON (FILENAME = N'{escapedMdf}') FOR ATTACH_REBUILD_LOG;";
                    }
                    attachCmd.ExecuteNonQuery();
                }
                else
                {
                    string userLdf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), dbName + "_log.ldf");
                    if (File.Exists(userMdf))
                    {
                        using var attachCmd = masterConn.CreateCommand();
                        attachCmd.CommandTimeout = 30;
                        string uMdfEsc = userMdf.Replace("'", "''");
                        string uLdfEsc = userLdf.Replace("'", "''");
                        if (File.Exists(userLdf))
                        {
                            attachCmd.CommandText = $"CREATE DATABASE [{safeDbIdentifier}] ON (FILENAME = N'{uMdfEsc}'), (FILENAME = N'{uLdfEsc}') FOR ATTACH;";
                        }
                        else
                        {
                            attachCmd.CommandText = $"CREATE DATABASE [{safeDbIdentifier}] ON (FILENAME = N'{uMdfEsc}') FOR ATTACH_REBUILD_LOG;";
                        }
                        attachCmd.ExecuteNonQuery();
                    }
                    else
                    {
                        // New files go explicitly into LocalDbDataFolder with logical names dbName
                        // and dbName_log, using the same file names the attach branches look for,
                        // so a later reattach finds them.
                        using var createCmd = masterConn.CreateCommand();
                        createCmd.CommandTimeout = 30;
                        createCmd.CommandText = $"CREATE DATABASE [{safeDbIdentifier}] ON PRIMARY (NAME = N'{escapedDb}', FILENAME = N'{escapedMdf}') LOG ON (NAME = N'{escapedDb}_log', FILENAME = N'{escapedLdf}');";
                        createCmd.ExecuteNonQuery();
                    }
                }
            }
            catch when (!File.Exists(mdfPath) && !File.Exists(userMdf))
            {
                using var fallbackCmd = masterConn.CreateCommand();
                fallbackCmd.CommandTimeout = 30;
                fallbackCmd.CommandText = $"IF DB_ID(N'{dbName.Replace("'", "''")}') IS NULL CREATE DATABASE [{safeDbIdentifier}];";
                fallbackCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs at startup by trying the data initializer with the saved settings. On the first
        /// success it marks the settings configured and saves a normalized string. If that throws
        /// and this is not a first run (settings file present or already configured), the error is
        /// returned. On a first run it tests the default LocalDB string, then each discovered
        /// non-LocalDB instance, with a 4 s timeout. The first that passes is saved, the settings
        /// cache is cleared, initialization runs again, and otherwise the last error is returned.
        /// </summary>
        public static (bool IsReady, string Error) InitializeOnStartup()
        {
            var localCfg = SettingsManager.LoadLocal();
            bool firstRun = !SettingsManager.SettingsFileExists() && !localCfg.IsDbConfigured;

            try
            {
                Rooms.Data.DatabaseInitializer.Initialize();
                if (!localCfg.IsDbConfigured)
                {
                    localCfg.IsDbConfigured = true;
                    localCfg.DbConnectionString = NormalizeConnectionString(localCfg.DbConnectionString);
                    SettingsManager.SaveLocalOnly(localCfg);
                }
                return (true, string.Empty);
            }
            catch (Exception ex)
            {
                if (!firstRun)
                    return (false, ex.Message);
            }

            var candidates = new List<string>();
            if (IsLocalDbInstalled())
                candidates.Add(BuildDefaultLocalDbConnectionString());

            // false leaves LocalDB out because it was already added above when installed.
            foreach (var inst in DiscoverLocalSqlInstances(false))
                candidates.Add(BuildLocalSqlConnectionString(inst));

            // This message survives only when there are no candidates; each failed candidate
            // replaces it.
            string lastError = "No running SQL Server or LocalDB instance was detected automatically. Please select or configure your database below.";

            foreach (var cand in candidates)
            {
                var test = TestConnection(cand, 4);
                if (test.Success)
                {
                    try
                    {
                        localCfg.DbConnectionString = test.NormalizedConnectionString;
                        localCfg.IsDbConfigured = true;
                        SettingsManager.SaveLocalOnly(localCfg);
                        SettingsManager.ClearCache();
                        Rooms.Data.DatabaseInitializer.Initialize();
                        return (true, string.Empty);
                    }
                    catch (Exception ex)
                    {
                        lastError = ex.Message;
                    }
                }
                else
                {
                    lastError = test.Message;
                }
            }

            return (false, lastError);
        }

        /// <summary>
        /// Maps a few error numbers to guidance naming the server: 53, 26 and 2 mean unreachable,
        /// 18456 a login failure, 4060 a database permission problem, and -2 and -1 a timeout. Any
        /// other number keeps the driver's own message.
        /// </summary>
        public static string FormatFriendlySqlError(SqlException ex, string serverName)
        {
            int errorNum = ex.Number;
            if (errorNum == 53 || errorNum == 26 || errorNum == 2)
                return $"Cannot reach SQL Server '{serverName}'. Make sure the server name is correct and the SQL Server service is running.";
            
            if (errorNum == 18456)
                return $"Login failed on '{serverName}'. Check your Username & Password, or switch Authentication to 'Windows Authentication'.";
            
            if (errorNum == 4060)
                return $"Connected to '{serverName}', but your login does not have permission to open or create the database.";
            
            if (errorNum == -2 || errorNum == -1)
                return $"Connection timed out trying to reach '{serverName}'. Check if SQL Server is running and Firewall port 1433 is open.";

            return ex.Message;
        }

        public static volatile bool IsDatabaseReady = false;

        /// <summary>
        /// LocalDB database files live under the user's local application data;
        /// CreateOrAttachLocalDbDatabase creates the folder on demand.
        /// </summary>
        private static readonly string LocalDbDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RoomsBookingManager", "Data");
    }
}
