/*
 * Shows this machine's license state and lets the user activate it with a key, and also offers
 * developer actions behind a passcode: changing the expiry, clearing the clock lock, generating a
 * key and forcing expiry. Every action reads or writes through LicenseService, then calls
 * RefreshLicenseStatus to repaint the window from a fresh status. It then asks the application's
 * MainWindow, when that is a MainWindow, to refresh its header. LicenseActivatedSuccessfully is
 * the shared state: activation sets it, RefreshLicenseStatus sets it per license type, and closing
 * passes it out as DialogResult. Each developer handler runs ValidateDeveloperPasscode first and
 * returns if it fails.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Rooms.Services;

namespace Rooms.Views.Login
{
    public partial class LicenseActivationWindow : Window
    {
        /// <summary>
        /// True after a Lifetime or Trial status or a successful activation, false for Expired or
        /// ClockTampered; a status type outside those four cases leaves it unchanged.
        /// </summary>
        public bool LicenseActivatedSuccessfully { get; private set; } = false;

        public LicenseActivationWindow()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it writes to named controls that exist only
            // once the XAML has loaded.
            RefreshLicenseStatus();
        }

        /// <summary>
        /// Asks LicenseService for a new status on every call and caches nothing, so it can be
        /// called again after any change to show the current state.
        /// </summary>
        public void RefreshLicenseStatus()
        {
            var status = LicenseService.GetLicenseStatus();
            TxtHardwareId.Text = status.HardwareId;
            
            // Seeds the date picker only while it is empty, so a date the developer already picked
            // survives later refreshes.
            if (DpDevWindowExpiryDate != null && !DpDevWindowExpiryDate.SelectedDate.HasValue)
            {
                // DateTime.MaxValue is treated as "no expiry", so the picker falls back to today
                // plus 30 days instead of showing that date.
                DpDevWindowExpiryDate.SelectedDate = status.ExpirationDate != DateTime.MaxValue ? status.ExpirationDate : DateTime.Today.AddDays(30);
            }

            // The switch has no default branch, so an unhandled type keeps the previous badge,
            // texts and flag.
            switch (status.Type)
            {
                case LicenseType.Lifetime:
                    BadgeContainer.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DCFCE7")); // Green light
                    TxtStatusBadge.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#15803D")); // Green dark
                    TxtStatusBadge.Text = "✅ LIFETIME LICENSE ACTIVATED";
                    TxtStatusMessage.Text = "Your software is permanently licensed for this computer. All features are fully unlocked.";
                    TxtExpirationInfo.Text = "Expires: Never (Lifetime Access)";
                    // Lifetime hides the activation panel because there is nothing left to
                    // activate.
                    ActivationPanel.Visibility = Visibility.Collapsed;
                    LicenseActivatedSuccessfully = true;
                    break;

                // Trial counts as usable, so the flag is true, while the panel stays visible so a
                // key can still upgrade or extend it.
                case LicenseType.Trial:
                    BadgeContainer.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEF3C7")); // Amber light
                    TxtStatusBadge.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B45309")); // Amber dark
                    TxtStatusBadge.Text = $"⏳ ACTIVE: {status.DaysRemaining} Days Remaining";
                    TxtStatusMessage.Text = $"Your license is active until {status.ExpirationDate:yyyy-MM-dd}. You can activate lifetime access or extend with a key anytime.";
                    TxtExpirationInfo.Text = $"Expiration Date: {status.ExpirationDate:yyyy-MM-dd}";
                    ActivationPanel.Visibility = Visibility.Visible;
                    LicenseActivatedSuccessfully = true;
                    break;

                case LicenseType.Expired:
                    BadgeContainer.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEE2E2")); // Red light
                    TxtStatusBadge.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B91C1C")); // Red dark
                    TxtStatusBadge.Text = "❌ LICENSE EXPIRED / LOCKED";
                    // For Expired, the message comes from the service status rather than a fixed
                    // text.
                    TxtStatusMessage.Text = status.Message;
                    TxtExpirationInfo.Text = $"Expired on: {status.ExpirationDate:yyyy-MM-dd}. Login restricted for regular users.";
                    ActivationPanel.Visibility = Visibility.Visible;
                    LicenseActivatedSuccessfully = false;
                    break;

                case LicenseType.ClockTampered:
                    BadgeContainer.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEE2E2")); // Red light
                    TxtStatusBadge.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B91C1C")); // Red dark
                    TxtStatusBadge.Text = "⚠️ SYSTEM CLOCK TAMPERED / LOCKED";
                    TxtStatusMessage.Text = "Security Alert: System clock rollback detected! Your computer date was modified backwards. Access is restricted.";
                    TxtExpirationInfo.Text = "Status: Locked due to clock tampering";
                    ActivationPanel.Visibility = Visibility.Visible;
                    LicenseActivatedSuccessfully = false;
                    break;
            }
        }

        /// <summary>
        /// Clipboard.SetText can throw when another process holds the clipboard, so the error is
        /// caught and shown instead of crashing the window.
        /// </summary>
        private void BtnCopyHwId_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(TxtHardwareId.Text);
                MessageBox.Show("Hardware ID copied to clipboard!", "Copied", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to copy ID: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            // Trimming first means input made only of spaces is rejected here with a warning and
            // never reaches the service.
            string key = TxtLicenseKey.Text.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                MessageBox.Show("Please enter a valid activation key or developer email.", "Key Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The service returns both a success flag and a message, and the message is shown in
            // either outcome.
            var result = LicenseService.ActivateLicense(key);
            if (result.Success)
            {
                MessageBox.Show("✅ " + result.Message, "Activation Successful", MessageBoxButton.OK, MessageBoxImage.Information);
                // Set before the refresh, which may then overwrite it based on the status the
                // service now reports.
                LicenseActivatedSuccessfully = true;
                RefreshLicenseStatus();
                // The pattern match skips the header refresh when the application's main window is
                // not a MainWindow, for example while the login window is still the main window.
                if (Application.Current.MainWindow is MainWindow main)
                {
                    main.RefreshLicenseHeader();
                }
                // Reports success to the code that opened this window; setting DialogResult
                // requires the window to have been opened with ShowDialog.
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                MessageBox.Show("❌ " + result.Message, "Activation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks the PasswordBox text against a fixed literal with an exact, case-sensitive match;
        /// on a mismatch it shows the error itself, so callers only need to return.
        /// </summary>
        private bool ValidateDeveloperPasscode()
        {
            string input = TxtDevPasscode.Password;
            if (input == "<DEVELOPER_PASSCODE>")
            {
                return true;
            }

            MessageBox.Show("Incorrect Developer Master Passcode!", "Access Denied", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        private void BtnSetDevExpiryDate_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateDeveloperPasscode()) return;
            if (!DpDevWindowExpiryDate.SelectedDate.HasValue)
            {
                MessageBox.Show("Please select an expiry date.", "Date Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // .Date drops the time of day, so the stored expiry is midnight of the chosen day.
            DateTime exp = DpDevWindowExpiryDate.SelectedDate.Value.Date;
            LicenseService.SetExpiryDate(exp);
            RefreshLicenseStatus();
            if (Application.Current.MainWindow is MainWindow main)
            {
                main.RefreshLicenseHeader();
            }
            MessageBox.Show($"✅ License Expiry Date set to {exp:yyyy-MM-dd} successfully!", "Developer Expiry Set", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnClearClockTamper_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateDeveloperPasscode()) return;
            // The refresh after clearing shows whatever type the service now reports, which may
            // still be Expired if the date has already passed.
            LicenseService.ClearClockTamperLock();
            RefreshLicenseStatus();
            if (Application.Current.MainWindow is MainWindow main)
            {
                main.RefreshLicenseHeader();
            }
            MessageBox.Show("🔓 Clock-tamper security lock has been cleared and resynchronized!", "Lock Cleared", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnResetTrial_7Days(object sender, RoutedEventArgs e)
        {
            if (!ValidateDeveloperPasscode()) return;
            // The expiry is today plus the day count, counted from midnight; the 15- and 30-day
            // handlers below differ only in that number.
            LicenseService.SetExpiryDate(DateTime.Today.AddDays(7));
            RefreshLicenseStatus();
            if (Application.Current.MainWindow is MainWindow main)
            {
                main.RefreshLicenseHeader();
            }
            MessageBox.Show("License set to 7 Days!", "Developer Mode", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnResetTrial_15Days(object sender, RoutedEventArgs e)
        {
            if (!ValidateDeveloperPasscode()) return;
            LicenseService.SetExpiryDate(DateTime.Today.AddDays(15));
            RefreshLicenseStatus();
            if (Application.Current.MainWindow is MainWindow main)
            {
                main.RefreshLicenseHeader();
            }
            MessageBox.Show("License set to 15 Days!", "Developer Mode", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnResetTrial_30Days(object sender, RoutedEventArgs e)
        {
            if (!ValidateDeveloperPasscode()) return;
            LicenseService.SetExpiryDate(DateTime.Today.AddDays(30));
            RefreshLicenseStatus();
            if (Application.Current.MainWindow is MainWindow main)
            {
                main.RefreshLicenseHeader();
            }
            MessageBox.Show("License set to 30 Days!", "Developer Mode", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnGenerateDevKey_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateDeveloperPasscode()) return;
            // The key is derived from the hardware ID shown in the text box, placed in the key
            // box, and activated at once.
            string key = LicenseService.GenerateLifetimeKey(TxtHardwareId.Text);
            TxtLicenseKey.Text = key;
            var res = LicenseService.ActivateLicense(key);
            if (res.Success)
            {
                MessageBox.Show($"✅ Lifetime License successfully activated!\n\nKey: {key}", "Activation Successful", MessageBoxButton.OK, MessageBoxImage.Information);
                LicenseActivatedSuccessfully = true;
                RefreshLicenseStatus();
                if (Application.Current.MainWindow is MainWindow main)
                {
                    main.RefreshLicenseHeader();
                }
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                // On failure the generated key stays in the key box so the user can apply it with
                // the activate button.
                MessageBox.Show($"Generated Lifetime Key:\n\n{key}\n\nClick 'Activate License' to apply.", "Developer Key Generated", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnDeactivateDev_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateDeveloperPasscode()) return;
            // Answering No leaves the license untouched.
            var confirm = MessageBox.Show("Are you sure you want to forcibly expire and lock the license on this machine?", "Deactivate Software", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm == MessageBoxResult.Yes)
            {
                // Unlike activation, the window stays open after forced expiry, so the locked
                // status is shown right away.
                LicenseService.ForceExpire();
                MessageBox.Show("🚫 License expired and locked! Software access restricted.", "Software Expired", MessageBoxButton.OK, MessageBoxImage.Information);
                RefreshLicenseStatus();
                if (Application.Current.MainWindow is MainWindow main)
                {
                    main.RefreshLicenseHeader();
                }
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Passes the flag out as the dialog result, so closing while Expired or ClockTampered
            // gives the caller false.
            this.DialogResult = this.LicenseActivatedSuccessfully;
            this.Close();
        }
    }
}
