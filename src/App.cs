/*
 * Starts the application and keeps it running through failures. The constructor hooks the
 * dispatcher, app-domain and unobserved-task exception events, and each handler appends to a crash
 * log through LogCrash. OnStartup runs in a fixed order: database initialisation, with a setup
 * dialog that can end the app; then a license check; then an optional webhook listener start; then
 * the login window. Failures in the license and webhook steps are logged and startup continues.
 * OnExit stops the webhook listener and tunnel before the base shutdown.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Data.SqlClient;
using Rooms.Helpers;
using Rooms.Services;
using Rooms.Views.Login;

namespace Rooms
{
    public partial class App : Application
    {
        /// <summary>
        /// The folder is created by LogCrash on each write, so it need not exist beforehand.
        /// </summary>
        private static readonly string CrashLogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RoomsBookingManager",
            "crash.log");

        public App()
        {
            DispatcherUnhandledException += OnDispatcherUnhandledException;

            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                // ExceptionObject is typed as object, so non-Exception throwables are not logged.
                if (args.ExceptionObject is Exception ex)
                {
                    LogCrash("UnhandledDomainException", ex);
                }
            };

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                LogCrash("UnobservedTaskException", args.Exception);
                // Marks the exception as observed once it has been logged.
                args.SetObserved();
            };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // While no main window exists, closing the database or license dialog would otherwise
            // end the application under the default shutdown mode.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            base.OnStartup(e);

            var (isInitialized, errorMessage) = DatabaseConnectionHelper.InitializeOnStartup();

            if (!isInitialized)
            {
                var dbWindow = new DbConnectionWindow(errorMessage);
                bool? dialogResult = dbWindow.ShowDialog();

                // Only a true result continues; closing or cancelling the dialog gives false or
                // null, and the app exits.
                if (dialogResult != true)
                {
                    Shutdown();
                    return;
                }
            }

            try
            {
                // The activation window's result is not checked, so the login window still opens
                // after it closes.
                var licenseStatus = LicenseService.GetLicenseStatus();
                if (!licenseStatus.IsValid)
                {
                    var activationWindow = new Views.Login.LicenseActivationWindow();
                    activationWindow.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                LogCrash("StartupLicenseCheck", ex);
            }

            try
            {
                var settings = SettingsManager.Load();
                if (settings.WhatsappWebhookAutoStart)
                {
                    // A configured port of 0 or below falls back to 5055.
                    int port = settings.WhatsappWebhookPort > 0 ? settings.WhatsappWebhookPort : 5055;
                    string token = !string.IsNullOrWhiteSpace(settings.WhatsappWebhookVerifyToken) ? settings.WhatsappWebhookVerifyToken : Views.Whatsapp.WhatsappPage.DefaultVerifyToken;
                    WhatsappWebhookService.Instance.StartListener(port, token);
                }
            }
            catch (Exception ex)
            {
                LogCrash("WebhookAutoStart", ex);
            }

            var loginWindow = new LoginWindow();
            this.MainWindow = loginWindow;
            // Set only after the dialogs are done, so closing the last window from here on ends
            // the application.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            loginWindow.Show();
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogCrash("DispatcherUnhandledException", e.Exception);

            // Marking the exception handled keeps the application running instead of terminating
            // it.
            e.Handled = true;

            // Treats the error as a database error when it is a SqlException, wraps one directly
            // as its inner exception, or mentions SQL Server in its message.
            if (e.Exception is SqlException || e.Exception.InnerException is SqlException || e.Exception.Message.Contains("SQL Server", StringComparison.OrdinalIgnoreCase))
            {
                var result = MessageBox.Show(
                    $"Database connection interrupted:\n{e.Exception.Message}\n\nWould you like to open Database Setup now to reconnect or switch between LocalDB and MSSQL?",
                    "Database Connection Issue",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    var dbWindow = new DbConnectionWindow(e.Exception.Message);
                    dbWindow.ShowDialog();
                }
            }
            else
            {
                MessageBox.Show(
                    $"An unexpected error occurred, but your session was kept safe:\n\n{e.Exception.Message}",
                    "Application Notice",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private static void LogCrash(string context, Exception ex)
        {
            try
            {
                var dir = Path.GetDirectoryName(CrashLogPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // ex is interpolated through ToString, so the entry holds the type, message and
                // stack trace, followed by a separator line.
                var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{context}] {ex}\n--------------------------------------------------\n";
                File.AppendAllText(CrashLogPath, entry);
            }
            catch
            {
                // Suppress logging failures
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // Any exception from stopping is swallowed so that base.OnExit still runs.
                WhatsappWebhookService.Instance.StopListener();
                WhatsappWebhookService.Instance.StopTunnel();
            }
            catch { }
            base.OnExit(e);
        }
    }
}
