/*
 * Lets the user choose how the program reaches SQL Server: the built-in LocalDB engine, a SQL
 * Server instance on this PC, or one on the network. It then checks, starts or saves that choice.
 * The constructor loads the local settings, scans this PC for engines and fills the form from the
 * saved connection string. After that, the mode radios, auto-detect, test, start and save handlers
 * each read the form through BuildConnectionString or the server combo. They run slow helper calls
 * on a worker thread while the form is disabled. The _isInitializingUi flag lets code set the mode
 * radios without ModeRadio_Checked resetting the form. Saving puts the new string into the shared
 * settings object, initializes the database, and restores the old values if any step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading.Tasks;
using Rooms.Helpers;
using Rooms.Data;

namespace Rooms.Views.Login
{
    public partial class DbConnectionWindow : Window
    {
        /// <summary>
        /// Settings object loaded once in the constructor. BtnSave_Click changes it in place and
        /// puts the old connection string and configured flag back on failure.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Discovery results from RefreshLocalEngineDiscovery. LoadCurrentSettings uses them to
        /// pick a fallback mode, and PopulateServerComboForMode uses the instance list to fill the
        /// combo. They are refreshed after auto-detect.
        /// </summary>
        private bool _localDbInstalled;
        private List<string> _localSqlInstances = new();
        /// <summary>
        /// While true, ModeRadio_Checked returns at once. Code can then check radios without the
        /// handler repopulating the combo and overwriting auth, certificate and encryption choices.
        /// It is true during construction and while auto-detect applies its result.
        /// </summary>
        private bool _isInitializingUi = true;

        /// <summary>
        /// startupNotice, when not blank, is shown as a blue info message after the form is filled.
        /// </summary>
        public DbConnectionWindow(string? startupNotice = null)
        {
            InitializeComponent();
            _settings = SettingsManager.LoadLocal();
            
            // Discovery must come first, because LoadCurrentSettings reads _localDbInstalled and
            // _localSqlInstances for its LocalDB fallback.
            RefreshLocalEngineDiscovery();
            LoadCurrentSettings();
            // From here on, radio changes go through ModeRadio_Checked. The card styles are set by
            // hand below because the handler returned early while the flag was set.
            _isInitializingUi = false;
            
            UpdateModeCardStyles();

            if (!string.IsNullOrWhiteSpace(startupNotice))
            {
                ShowStatus("Setup needed: " + startupNotice, isError: false, isInfo: true);
            }
        }

        /// <summary>
        /// Fills the two discovery fields and writes a two-line summary. If a helper call throws,
        /// the summary becomes a generic hint, and any field assigned before the throw keeps its
        /// new value.
        /// </summary>
        private void RefreshLocalEngineDiscovery()
        {
            try
            {
                _localDbInstalled = DatabaseConnectionHelper.IsLocalDbInstalled();
                _localSqlInstances = DatabaseConnectionHelper.DiscoverLocalSqlInstances(includeLocalDb: false);
                
                string localDbStr = _localDbInstalled ? "✅ Built-in LocalDB: Installed" : "⚠️ Built-in LocalDB: Not installed";
                string sqlInstancesStr = _localSqlInstances.Count > 0 
                    ? "🗄️ Local SQL Instances: " + string.Join(", ", _localSqlInstances) 
                    : "ℹ️ Local MSSQL: None detected";

                TxtDetectedSummary.Text = localDbStr + "\n" + sqlInstancesStr;
            }
            catch
            {
                TxtDetectedSummary.Text = "Select LocalDB, Local MSSQL, or Network SQL on the right.";
            }
        }

        /// <summary>
        /// Parses the saved connection string into mode, server, database, auth and TLS options. If
        /// parsing or any step throws, the catch resets the form to LocalDB with Windows auth and
        /// the default database.
        /// </summary>
        private void LoadCurrentSettings()
        {
            try
            {
                string connStr = _settings.DbConnectionString;
                var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connStr);

                // Detect starting mode
                var mode = DatabaseConnectionHelper.DetectModeFromConnectionString(connStr);
                
                // If settings use default LocalDB but LocalDB is missing, but we detected a local MSSQL server, pre-fill that instead!
                if (mode == SqlEngineMode.LocalDb && !_localDbInstalled && _localSqlInstances.Count > 0)
                {
                    // Example: the saved string targets LocalDB, LocalDB is not installed, and
                    // discovery found two instances. The form then opens in local-server mode with
                    // the first of the two in the server box.
                    mode = SqlEngineMode.LocalSqlServer;
                    builder.DataSource = _localSqlInstances[0]; // Pre-fill with first detected instance
                }

                // Exactly one radio is checked because mode holds a single value. The Checked
                // events this raises are ignored while _isInitializingUi is set.
                RbModeLocalDb.IsChecked = (mode == SqlEngineMode.LocalDb);
                RbModeLocalSql.IsChecked = (mode == SqlEngineMode.LocalSqlServer);
                RbModeRemoteSql.IsChecked = (mode == SqlEngineMode.RemoteSqlServer);

                // Fill Server ComboBox
                PopulateServerComboForMode(mode, builder.DataSource);

                // Fill Database
                TxtDatabase.Text = string.IsNullOrWhiteSpace(builder.InitialCatalog) ? DatabaseConnectionHelper.DefaultDatabaseName : builder.InitialCatalog;

                // Fill Auth
                if (builder.IntegratedSecurity)
                {
                    CboAuth.SelectedIndex = 0; // Windows
                }
                else
                {
                    CboAuth.SelectedIndex = 1; // SQL Login
                    TxtUser.Text = builder.UserID;
                    PwdPassword.Password = builder.Password;
                }

                // Local modes always start with the certificate trusted and encryption off. The
                // remote mode keeps whatever the saved string requested.
                ChkTrustCertificate.IsChecked = mode != SqlEngineMode.RemoteSqlServer || builder.TrustServerCertificate;
                ChkEncrypt.IsChecked = (mode == SqlEngineMode.RemoteSqlServer && builder.Encrypt);
            }
            catch
            {
                RbModeLocalDb.IsChecked = true;
                PopulateServerComboForMode(SqlEngineMode.LocalDb, DatabaseConnectionHelper.DefaultLocalDbServer);
                TxtDatabase.Text = DatabaseConnectionHelper.DefaultDatabaseName;
                CboAuth.SelectedIndex = 0;
                ChkTrustCertificate.IsChecked = true;
                ChkEncrypt.IsChecked = false;
            }
        }

        /// <summary>
        /// Clears and refills the server combo and sets its text, the label and the start button
        /// for a mode. preferredValue is kept only if it fits the mode. For example, "localhost"
        /// passed for LocalDB is not a LocalDB server name, so the box shows the default LocalDB
        /// server instead.
        /// </summary>
        private void PopulateServerComboForMode(SqlEngineMode mode, string? preferredValue = null)
        {
            CboServer.Items.Clear();

            if (mode == SqlEngineMode.LocalDb)
            {
                LblServer.Content = "LOCALDB INSTANCE";
                CboServer.Items.Add(DatabaseConnectionHelper.DefaultLocalDbServer);
                CboServer.Text = string.IsNullOrWhiteSpace(preferredValue) || !DatabaseConnectionHelper.IsLocalDbServer(preferredValue) 
                    ? DatabaseConnectionHelper.DefaultLocalDbServer 
                    : preferredValue;
                BtnStartEngine.Visibility = Visibility.Visible;
                BtnStartEngine.Content = "🛠️ Start / Fix";
            }
            else if (mode == SqlEngineMode.LocalSqlServer)
            {
                LblServer.Content = "LOCAL MSSQL SERVER / INSTANCE";
                foreach (var inst in _localSqlInstances)
                {
                    CboServer.Items.Add(inst);
                }

                // The default Express name and "localhost" are added only if discovery did not
                // already list them, so the list has no duplicates.
                if (!CboServer.Items.Contains(DatabaseConnectionHelper.DefaultSqlExpressServer))
                {
                    CboServer.Items.Add(DatabaseConnectionHelper.DefaultSqlExpressServer);
                }
                if (!CboServer.Items.Contains("localhost"))
                {
                    CboServer.Items.Add("localhost");
                }

                // A LocalDB name coming from the previous mode is not carried over. The box falls
                // back to the first discovered instance, or to the Express default when none was
                // found.
                if (!string.IsNullOrWhiteSpace(preferredValue) && !DatabaseConnectionHelper.IsLocalDbServer(preferredValue))
                {
                    CboServer.Text = preferredValue;
                }
                else
                {
                    CboServer.Text = _localSqlInstances.FirstOrDefault() ?? DatabaseConnectionHelper.DefaultSqlExpressServer;
                }
                BtnStartEngine.Visibility = Visibility.Visible;
                BtnStartEngine.Content = "🚀 Start SQL";
            }
            else // RemoteSqlServer
            {
                LblServer.Content = "REMOTE SERVER IP / HOST,PORT";
                CboServer.Items.Add("192.168.1.100,1433");
                // In remote mode the preferred value is kept only if it does not name this
                // machine. Otherwise the sample host,port entry is shown.
                CboServer.Text = (!string.IsNullOrWhiteSpace(preferredValue) && !DatabaseConnectionHelper.IsLocalMachineServer(preferredValue)) 
                    ? preferredValue 
                    : "192.168.1.100,1433";
                // Hiding the button also prevents BtnStartEngine_Click from running against a
                // remote name.
                BtnStartEngine.Visibility = Visibility.Collapsed; // Cannot start remote services
            }
        }

        /// <summary>
        /// Returns LocalDb when neither of the other two radios is checked, including the case
        /// where none is checked.
        /// </summary>
        private SqlEngineMode GetSelectedMode()
        {
            if (RbModeLocalSql.IsChecked == true) return SqlEngineMode.LocalSqlServer;
            if (RbModeRemoteSql.IsChecked == true) return SqlEngineMode.RemoteSqlServer;
            return SqlEngineMode.LocalDb;
        }

        // Mode cards clicks
        private void CardModeLocalDb_Click(object sender, MouseButtonEventArgs e)
        {
            // Checking the radio raises its Checked event, which runs ModeRadio_Checked. Clicking
            // a card whose radio is already checked changes nothing.
            RbModeLocalDb.IsChecked = true;
        }

        private void CardModeLocalSql_Click(object sender, MouseButtonEventArgs e)
        {
            RbModeLocalSql.IsChecked = true;
        }

        private void CardModeRemoteSql_Click(object sender, MouseButtonEventArgs e)
        {
            RbModeRemoteSql.IsChecked = true;
        }

        /// <summary>
        /// Runs when the user changes mode. It repopulates the server box with that mode's default
        /// and resets auth, certificate and encryption to the mode's defaults, so earlier edits to
        /// these fields are discarded.
        /// </summary>
        private void ModeRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializingUi) return;

            var mode = GetSelectedMode();
            UpdateModeCardStyles();

            // No preferred value is passed, so the box always gets the new mode's default server.
            PopulateServerComboForMode(mode);

            if (mode == SqlEngineMode.LocalDb)
            {
                CboAuth.SelectedIndex = 0; // Windows
                ChkTrustCertificate.IsChecked = true;
                ChkEncrypt.IsChecked = false;

                if (!_localDbInstalled)
                {
                    ShowStatus("⚠️ SQL LocalDB was not detected on this PC. If you have SQL Server / SQL Express installed, select '🗄️ Local MSSQL' above.", isError: true);
                }
                else
                {
                    ShowStatus("Built-in LocalDB selected. Click 'Save & Connect' to configure automatically.", isError: false, isInfo: true);
                }
            }
            else if (mode == SqlEngineMode.LocalSqlServer)
            {
                CboAuth.SelectedIndex = 0; // Windows Auth is default
                ChkTrustCertificate.IsChecked = true;
                ChkEncrypt.IsChecked = false;
                ShowStatus("Local MSSQL selected. Pick your SQL Server instance from the dropdown (or type it) and click 'Test Connection'.", isError: false, isInfo: true);
            }
            else // RemoteSqlServer
            {
                // Remote mode clears the trust box but leaves the encrypt box as the user last set
                // it.
                CboAuth.SelectedIndex = 1; // SQL Server Login is highly recommended
                ChkTrustCertificate.IsChecked = false;
                ShowStatus("Network / Cloud SQL selected. Enter your host IP (e.g. 192.168.1.100,1433) and SQL login credentials.", isError: false, isInfo: true);
            }
        }

        /// <summary>
        /// Returns early if any card reference is null. The brushes are created anew on each call.
        /// </summary>
        private void UpdateModeCardStyles()
        {
            if (CardModeLocalDb == null || CardModeLocalSql == null || CardModeRemoteSql == null) return;

            var brushPrimary = new SolidColorBrush(Color.FromRgb(26, 107, 138));
            var brushPrimaryLight = new SolidColorBrush(Color.FromRgb(234, 246, 251));
            var brushWhite = Brushes.White;
            var brushBorder = new SolidColorBrush(Color.FromRgb(209, 220, 229));

            ApplyCardStyle(CardModeLocalDb, RbModeLocalDb.IsChecked == true, brushPrimary, brushBorder, brushPrimaryLight, brushWhite);
            ApplyCardStyle(CardModeLocalSql, RbModeLocalSql.IsChecked == true, brushPrimary, brushBorder, brushPrimaryLight, brushWhite);
            ApplyCardStyle(CardModeRemoteSql, RbModeRemoteSql.IsChecked == true, brushPrimary, brushBorder, brushPrimaryLight, brushWhite);
        }

        /// <summary>
        /// An active card gets the accent border at thickness 2 and the light background. An
        /// inactive card gets the plain border at 1.5 and a white background.
        /// </summary>
        private static void ApplyCardStyle(Border card, bool active, SolidColorBrush activeBorder, SolidColorBrush normalBorder, SolidColorBrush activeBg, SolidColorBrush normalBg)
        {
            card.BorderBrush = active ? activeBorder : normalBorder;
            card.BorderThickness = new Thickness(active ? 2 : 1.5);
            card.Background = active ? activeBg : normalBg;
        }

        /// <summary>
        /// Index 1 means SQL Server login and shows the user and password panels. Any other index
        /// hides them. The guard skips the work while either panel reference is null.
        /// </summary>
        private void CboAuth_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PnlUser == null || PnlPassword == null) return;

            bool isSqlLogin = CboAuth.SelectedIndex == 1;
            PnlUser.Visibility = isSqlLogin ? Visibility.Visible : Visibility.Collapsed;
            PnlPassword.Visibility = isSqlLogin ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds the connection string from the form's current values. An empty database box falls
        /// back to the default name. For a LocalDB server name, encryption is always Optional
        /// whatever the checkbox says. For any other server, the checkbox chooses between Mandatory
        /// and Optional. Auth index 0 uses integrated security; any other index, including -1, uses
        /// the user and password fields. The result passes through the helper's normalization
        /// before it is returned.
        /// </summary>
        private string BuildConnectionString()
        {
            string server = (CboServer.Text ?? string.Empty).Trim();
            string dbName = (TxtDatabase.Text ?? string.Empty).Trim();

            var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder
            {
                DataSource = server,
                InitialCatalog = string.IsNullOrWhiteSpace(dbName) ? DatabaseConnectionHelper.DefaultDatabaseName : dbName,
                MultipleActiveResultSets = false,
                TrustServerCertificate = ChkTrustCertificate.IsChecked == true,
                Encrypt = DatabaseConnectionHelper.IsLocalDbServer(server) 
                    ? Microsoft.Data.SqlClient.SqlConnectionEncryptOption.Optional 
                    : (ChkEncrypt.IsChecked == true 
                        ? Microsoft.Data.SqlClient.SqlConnectionEncryptOption.Mandatory 
                        : Microsoft.Data.SqlClient.SqlConnectionEncryptOption.Optional)
            };

            if (CboAuth.SelectedIndex == 0)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.IntegratedSecurity = false;
                builder.UserID = TxtUser.Text.Trim();
                builder.Password = PwdPassword.Password;
            }

            return DatabaseConnectionHelper.NormalizeConnectionString(builder.ConnectionString);
        }

        /// <summary>
        /// Starts or repairs the named local engine on a worker thread, with the form disabled, and
        /// then shows the helper's message in red or green.
        /// </summary>
        private async void BtnStartEngine_Click(object sender, RoutedEventArgs e)
        {
            string server = (CboServer.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(server))
            {
                ShowStatus("Please enter or select a local server instance first.", isError: true);
                return;
            }

            SetFormEnabled(false);
            ShowStatus($"Starting / repairing SQL engine '{server}'...", isError: false, isInfo: true);

            var result = await Task.Run(() => DatabaseConnectionHelper.TryStartLocalSqlService(server));

            SetFormEnabled(true);
            ShowStatus(result.Message, isError: !result.Success);
        }

        /// <summary>
        /// Tests, on a worker thread, whether this PC has a working engine that accepts Windows
        /// authentication. LocalDB is tried first with a 5-second timeout, then each discovered
        /// instance with 4 seconds, and the search stops at the first success. The database name is
        /// taken from the box, or the default if the box is blank.
        /// </summary>
        private async void BtnAutoDetect_Click(object sender, RoutedEventArgs e)
        {
            SetFormEnabled(false);
            ShowStatus("Scanning this PC for working LocalDB or MSSQL Server instances...", isError: false, isInfo: true);

            string dbName = string.IsNullOrWhiteSpace(TxtDatabase.Text) ? DatabaseConnectionHelper.DefaultDatabaseName : TxtDatabase.Text.Trim();

            // The lambda writes into this tuple on the worker thread. It is read only after the
            // await, so the UI thread sees the final value.
            var foundResult = (success: false, mode: SqlEngineMode.LocalDb, server: "", msg: "");

            await Task.Run(() =>
            {
                // 1. Try standard LocalDB
                if (DatabaseConnectionHelper.IsLocalDbInstalled())
                {
                    string localdbConn = DatabaseConnectionHelper.BuildDefaultLocalDbConnectionString(dbName);
                    var testRes = DatabaseConnectionHelper.TestConnection(localdbConn, timeoutSeconds: 5);
                    if (testRes.Success)
                    {
                        foundResult = (true, SqlEngineMode.LocalDb, DatabaseConnectionHelper.DefaultLocalDbServer, testRes.Message);
                        return;
                    }
                }

                // 2. Scan for local MSSQL service instances
                var instances = DatabaseConnectionHelper.DiscoverLocalSqlInstances(includeLocalDb: false);
                foreach (var inst in instances)
                {
                    string sqlConn = DatabaseConnectionHelper.BuildLocalSqlConnectionString(inst, dbName);
                    var testRes = DatabaseConnectionHelper.TestConnection(sqlConn, timeoutSeconds: 4);
                    if (testRes.Success)
                    {
                        foundResult = (true, SqlEngineMode.LocalSqlServer, inst, testRes.Message);
                        return; 
                    }
                }
            });

            // Discovery is rerun so the summary and instance list are current before the combo is
            // filled for the mode that was found.
            RefreshLocalEngineDiscovery();
            SetFormEnabled(true);

            if (foundResult.success)
            {
                // Setting the flag keeps ModeRadio_Checked from running for these radio changes.
                // That handler would otherwise replace the found server with the mode default and
                // overwrite the status message.
                _isInitializingUi = true;
                RbModeLocalDb.IsChecked = (foundResult.mode == SqlEngineMode.LocalDb);
                RbModeLocalSql.IsChecked = (foundResult.mode == SqlEngineMode.LocalSqlServer);
                RbModeRemoteSql.IsChecked = false;
                
                UpdateModeCardStyles();
                PopulateServerComboForMode(foundResult.mode, foundResult.server);

                CboAuth.SelectedIndex = 0; // Windows Integrated Auth
                ChkTrustCertificate.IsChecked = true;
                ChkEncrypt.IsChecked = false;
                _isInitializingUi = false;

                ShowStatus($"🎯 Auto-detected '{foundResult.server}'! {foundResult.msg}", isError: false);
            }
            else
            {
                string message = "Could not auto-connect with Windows Authentication. If your MSSQL uses a password (e.g. 'sa'), select 'Local MSSQL' and choose SQL Server Authentication.";
                ShowStatus(message, isError: true);
            }
        }

        /// <summary>
        /// Validates the required fields, builds the string and tests it with a 6-second timeout on
        /// a worker thread. The form is re-enabled in the finally block whether the test succeeded,
        /// failed or threw.
        /// </summary>
        private async void BtnTest_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(CboServer.Text) || string.IsNullOrWhiteSpace(TxtDatabase.Text))
            {
                ShowStatus("Server Name and Database Name cannot be empty.", isError: true);
                return;
            }

            if (CboAuth.SelectedIndex == 1 && string.IsNullOrWhiteSpace(TxtUser.Text))
            {
                ShowStatus("Please enter your SQL Username (e.g. 'sa'), or switch to Windows Authentication.", isError: true);
                return;
            }

            SetFormEnabled(false);
            ShowStatus("Testing SQL Server connection, please wait...", isError: false, isInfo: true);

            try
            {
                // Building the string is inside the try, so an invalid value the builder rejects
                // is reported as a test error.
                string connStr = BuildConnectionString();
                var result = await Task.Run(() => DatabaseConnectionHelper.TestConnection(connStr, timeoutSeconds: 6));
                ShowStatus(result.Message, isError: !result.Success);
            }
            catch (Exception ex)
            {
                ShowStatus("Connection test error: " + ex.Message, isError: true);
            }
            finally
            {
                SetFormEnabled(true);
            }
        }

        /// <summary>
        /// Validates the form, builds the string, and puts it into the shared settings before the
        /// worker thread runs. On the worker it saves locally, clears the cache, initializes the
        /// database and then does the full save. On success the window closes with a true result.
        /// On failure the old values are restored and the error is shown.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(CboServer.Text) || string.IsNullOrWhiteSpace(TxtDatabase.Text))
            {
                ShowStatus("Server Name and Database Name cannot be empty.", isError: true);
                return;
            }

            if (CboAuth.SelectedIndex == 1 && string.IsNullOrWhiteSpace(TxtUser.Text))
            {
                ShowStatus("Please enter your SQL Username (e.g. 'sa'), or switch to Windows Authentication.", isError: true);
                return;
            }

            SetFormEnabled(false);
            // SetFormEnabled does not cover the close button, so it is disabled and re-enabled
            // here on every exit path.
            BtnClose.IsEnabled = false; // The window stays open until the save has an outcome
            ShowStatus("Connecting, creating database tables (if needed), and saving configuration...", isError: false, isInfo: true);

            string connStr;
            try
            {
                connStr = BuildConnectionString();
            }
            catch (Exception ex)
            {
                SetFormEnabled(true);
                BtnClose.IsEnabled = true;
                ShowStatus("Invalid connection parameters: " + ex.Message, isError: true);
                return;
            }

            // Store current memory state so we can roll back in case of failure
            string previousConnStr = _settings.DbConnectionString;
            // Both values are captured before they are overwritten, so the catch on the worker
            // thread can restore them.
            bool previousConfigured = _settings.IsDbConfigured;

            // Set the new string in memory before initializing DatabaseInitializer
            _settings.DbConnectionString = connStr;
            _settings.IsDbConfigured = true;

            bool success = false;
            string errorMessage = string.Empty;

            await Task.Run(() =>
            {
                try
                {
                    // Save locally before initialization
                    SettingsManager.SaveLocalOnly(_settings);
                    // Initialize takes no arguments, so the new string has to be saved and the
                    // cache cleared before it runs.
                    SettingsManager.ClearCache();

                    // Force initialization with new parameters
                    DatabaseInitializer.Initialize();

                    // Full save
                    SettingsManager.Save(_settings);
                    success = true;
                }
                catch (Exception ex)
                {
                    // The inner message is added only if the outer text does not already contain
                    // it, ignoring case. For example, an outer "Login failed" with an inner
                    // "Cannot open database" becomes "Login failed (Cannot open database)".
                    string msg = ex.Message;
                    if (ex.InnerException != null && !msg.Contains(ex.InnerException.Message, StringComparison.OrdinalIgnoreCase))
                    {
                        msg += " (" + ex.InnerException.Message + ")";
                    }
                    errorMessage = msg;
                    
                    // Rollback memory state
                    _settings.DbConnectionString = previousConnStr;
                    _settings.IsDbConfigured = previousConfigured;
                    // The restored values are saved locally and the cache is cleared again, so
                    // later reads no longer see the failed string.
                    SettingsManager.SaveLocalOnly(_settings);
                    SettingsManager.ClearCache();
                }
            });

            SetFormEnabled(true);
            BtnClose.IsEnabled = true;

            if (success)
            {
                // The true dialog result lets the caller of ShowDialog know that the settings were
                // saved.
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                ShowStatus("Failed to initialize database: " + errorMessage, isError: true);
            }
        }

        /// <summary>
        /// Shows the status box with one of three color sets. isError takes precedence over isInfo,
        /// and when both are false the message is styled as a success.
        /// </summary>
        private void ShowStatus(string message, bool isError, bool isInfo = false)
        {
            BdrStatus.Visibility = Visibility.Visible;
            TxtStatus.Text = message;
            
            if (isError)
            {
                // Red error styles
                BdrStatus.Background = new SolidColorBrush(Color.FromRgb(254, 242, 242));
                BdrStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(252, 165, 165));
                TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            }
            else if (isInfo)
            {
                // Blue info styles
                BdrStatus.Background = new SolidColorBrush(Color.FromRgb(239, 246, 255));
                BdrStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(147, 197, 253));
                TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(30, 64, 175));
            }
            else
            {
                // Green success styles
                BdrStatus.Background = new SolidColorBrush(Color.FromRgb(240, 253, 244));
                BdrStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(134, 239, 172));
                TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(21, 128, 61));
            }
        }

        /// <summary>
        /// Toggles every input and action button except the close button, which the save handler
        /// manages separately.
        /// </summary>
        private void SetFormEnabled(bool enabled)
        {
            RbModeLocalDb.IsEnabled = enabled;
            RbModeLocalSql.IsEnabled = enabled;
            RbModeRemoteSql.IsEnabled = enabled;
            CboServer.IsEnabled = enabled;
            BtnStartEngine.IsEnabled = enabled;
            TxtDatabase.IsEnabled = enabled;
            CboAuth.IsEnabled = enabled;
            TxtUser.IsEnabled = enabled;
            PwdPassword.IsEnabled = enabled;
            ChkTrustCertificate.IsEnabled = enabled;
            ChkEncrypt.IsEnabled = enabled;
            BtnAutoDetect.IsEnabled = enabled;
            BtnTest.IsEnabled = enabled;
            BtnSave.IsEnabled = enabled;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // A false dialog result tells the caller of ShowDialog that nothing was saved.
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Lets the user drag the window by pressing anywhere the event reaches. DragMove throws
        /// InvalidOperationException if the primary button is no longer down, and the empty catch
        /// ignores that.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                try
                {
                    this.DragMove();
                }
                catch
                {
                }
            }
        }
    }
}
