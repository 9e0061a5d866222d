/*
 * Backs the developer panel, which loads saved application settings into the page's controls and
 * writes them back through SettingsManager when one of the card-specific save buttons is clicked.
 * The page keeps one AppSettings instance in _settings. LoadSettings fills every card from it, and
 * each save handler copies its own card's controls into that same object before saving the whole
 * object, so values assigned by earlier saves travel along. Database connection boxes are kept in
 * step with the full connection string, and the _isUpdatingDbFields flag stops programmatic edits
 * from feeding back into the rebuild. Other handlers wipe or reset the database, run elevated SQL
 * Server and firewall commands, and drive LicenseService to change or generate license keys, then
 * refresh the license card and the main window header.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Rooms.Data;
using Rooms.Helpers;
using Rooms.Models;
using Rooms.Services;
using Rooms.Views.Login;

namespace Rooms.Views.Developer
{
    public partial class DeveloperPanelPage : Page
    {
        /// <summary>
        /// The single settings object shared by every card on the page: LoadSettings replaces it
        /// with a fresh load, the database wizard reloads it, and every save handler mutates it in
        /// place before passing it to SettingsManager.Save.
        /// </summary>
        private AppSettings _settings = new AppSettings();
        /// <summary>
        /// True while code is writing into the separate server, port, name, user and password
        /// boxes, so TxtDbConnectionField_Changed returns early instead of rebuilding the full
        /// connection string from half-filled boxes.
        /// </summary>
        private bool _isUpdatingDbFields;

        /// <summary>
        /// Controls must exist before LoadSettings runs, so InitializeComponent comes first and
        /// every card is populated once the page is constructed.
        /// </summary>
        public DeveloperPanelPage()
        {
            InitializeComponent();
            LoadSettings();
        }

        /// <summary>
        /// Reads settings from storage and pushes them into every card in turn; role selection is
        /// rebuilt before LoadRoleVisibility, which depends on the selected role, and the printer
        /// list is enumerated last.
        /// </summary>
        private void LoadSettings()
        {
            _settings = SettingsManager.Load(); // Reload latest settings
            TxtBackupPath.Text = _settings.DefaultBackupPath;
            ChkPromptBackup.IsChecked = _settings.PromptBackupOnClose;

            // Load database connection fields
            LoadDatabaseConnectionFields();

            // License info is loaded early and swallows its own exceptions, so a LicenseService
            // failure cannot stop the rest of the page from filling.
            LoadLicensingInfo();

            // Load Branding
            TxtAppName.Text = _settings.SoftwareName;
            TxtLogoPath.Text = _settings.LogoPath;

            // Default Startup Dashboard selector
            if (CmbDefaultDashboard != null)
            {
                // An empty stored mode falls back to "Overview", and items are matched on their
                // Tag, not their visible text, ignoring case; if no Tag matches, the previous
                // selection is left as it was.
                string mode = string.IsNullOrEmpty(_settings.DefaultDashboardMode) ? "Overview" : _settings.DefaultDashboardMode;
                foreach (ComboBoxItem item in CmbDefaultDashboard.Items)
                {
                    if (string.Equals(item.Tag?.ToString(), mode, StringComparison.OrdinalIgnoreCase))
                    {
                        CmbDefaultDashboard.SelectedItem = item;
                        break;
                    }
                }
            }

            // Load Invoice / Company Settings
            TxtCompanyName.Text = _settings.CompanyName;
            TxtGstin.Text = _settings.CompanyGstin;
            TxtCompanyAddress.Text = _settings.CompanyAddress;
            TxtCompanyPhone.Text = _settings.CompanyContact;
            TxtCompanyEmail.Text = _settings.CompanyEmail;
            TxtInvoiceTerms.Text = _settings.InvoiceTerms;
            TxtInvoiceFooter.Text = _settings.InvoiceFooter;

            // Tax System Type
            if (CmbTaxSystemType != null)
            {
                // Same Tag-based, case-insensitive match as the dashboard selector, with "GST" as
                // the fallback when nothing is stored.
                string sysType = string.IsNullOrEmpty(_settings.TaxSystemType) ? "GST" : _settings.TaxSystemType;
                foreach (ComboBoxItem item in CmbTaxSystemType.Items)
                {
                    if (string.Equals(item.Tag?.ToString(), sysType, StringComparison.OrdinalIgnoreCase))
                    {
                        CmbTaxSystemType.SelectedItem = item;
                        break;
                    }
                }
            }
            // Runs after the tax system item is selected so the registration-number label reflects
            // the loaded value instead of the XAML default.
            UpdateGstinLabel();

            // Default Tax Rate
            if (CmbDefaultTaxRate != null)
            {
                // Formats the stored decimal with at most one decimal place and a percent sign, so
                // a rate of 18 becomes "18%" and 12.5 becomes "12.5%".
                string targetRate = $"{_settings.DefaultTaxRate:0.#}%";
                bool matched = false;
                foreach (ComboBoxItem item in CmbDefaultTaxRate.Items)
                {
                    // The second test strips "%" from the item text and compares it with the
                    // rate's plain ToString, catching items whose text lacks the formatting used
                    // in targetRate.
                    if (item.Content?.ToString() == targetRate || item.Content?.ToString()?.Replace("%", "") == _settings.DefaultTaxRate.ToString())
                    {
                        CmbDefaultTaxRate.SelectedItem = item;
                        matched = true;
                        break;
                    }
                }
                if (!matched)
                {
                    // When no listed item matches, the formatted rate is written into Text; the
                    // save handler parses Text first, so an unsaved page round-trips the same
                    // custom rate.
                    CmbDefaultTaxRate.Text = targetRate;
                }
            }

            // Default Tax Mode
            if (CmbDefaultTaxMode != null)
            {
                // Unlike the other selectors, tax mode is matched on the item's visible Content
                // with an exact, case-sensitive comparison, defaulting to "Exclusive".
                string mode = string.IsNullOrEmpty(_settings.DefaultTaxMode) ? "Exclusive" : _settings.DefaultTaxMode;
                foreach (ComboBoxItem item in CmbDefaultTaxMode.Items)
                {
                    if (item.Content?.ToString() == mode)
                    {
                        CmbDefaultTaxMode.SelectedItem = item;
                        break;
                    }
                }
            }

            // Load Roles List in Selector dropdown
            LoadRolesInSelector();

            // Trigger load visibility for initial selection
            LoadRoleVisibility();

            // Load Printer & WhatsApp Settings
            LoadPrinterSettings();
            LoadWhatsappSettings();
        }

        /// <summary>
        /// Uses a save dialog as a folder picker: the filter matches an extension ordinary files do
        /// not carry, so the user navigates into a folder and accepts the placeholder file name,
        /// and only that name's directory part is kept.
        /// </summary>
        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Select Backup Folder Target",
                Filter = "Directory|*.this_is_a_directory",
                FileName = "Select Folder Here"
            };

            if (dialog.ShowDialog() == true)
            {
                // GetDirectoryName drops the placeholder file name, so choosing "Select Folder
                // Here" inside a folder yields that folder's path; the text box is left alone if
                // no directory part comes back.
                string? path = Path.GetDirectoryName(dialog.FileName);
                if (!string.IsNullOrEmpty(path))
                {
                    TxtBackupPath.Text = path;
                }
            }
        }

        private void BtnBrowseLogo_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Custom Logo Image File",
                Filter = "Image files (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|All files (*.*)|*.*"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // The chosen image is copied through FileHelper into its "Branding" area, and
                    // the returned path, not the original file location, is what later gets saved
                    // as LogoPath.
                    string savedPath = FileHelper.CopyFile(dialog.FileName, "Branding");
                    TxtLogoPath.Text = savedPath;
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to upload logo: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Saves the system configuration card: backup path, database connection, branding,
        /// dashboard mode, company details and tax settings all go into _settings together,
        /// followed by one SettingsManager.Save and a branding refresh on the main window.
        /// </summary>
        private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // An empty backup path aborts the whole save, so database, branding and tax edits on
            // this card are not written either until a path is supplied.
            string path = TxtBackupPath.Text.Trim();
            if (string.IsNullOrEmpty(path))
            {
                MessageBox.Show("Please enter a valid backup path.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The backup folder is created on demand; if creation fails, the catch reports the
                // error and none of the fields below are assigned.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                _settings.DefaultBackupPath = path;
                // An indeterminate or null checkbox state counts as enabled.
                _settings.PromptBackupOnClose = ChkPromptBackup.IsChecked ?? true;

                // Database Connection String normalization
                string rawDbConn = TxtDbConnection.Text.Trim();
                string normalizedDbConn = DatabaseConnectionHelper.NormalizeConnectionString(rawDbConn);
                // The comparison ignores case, so changing only the letter case of the connection
                // string does not trigger the database re-initialisation below.
                bool dbConnChanged = !string.Equals(_settings.DbConnectionString, normalizedDbConn, StringComparison.OrdinalIgnoreCase);
                _settings.DbConnectionString = normalizedDbConn;
                // IsDbConfigured is set to true on every successful save of this card, whatever
                // the connection string contains.
                _settings.IsDbConfigured = true;

                _settings.SoftwareName = TxtAppName.Text.Trim();
                _settings.LogoPath = TxtLogoPath.Text.Trim();

                if (CmbDefaultDashboard?.SelectedItem is ComboBoxItem dashItem)
                {
                    // The dashboard mode is taken from the item's Tag; an item with no Tag stores
                    // "Overview", and no selection leaves the previous value untouched.
                    _settings.DefaultDashboardMode = dashItem.Tag?.ToString() ?? "Overview";
                }

                // Save Invoice / Company details
                _settings.CompanyName = TxtCompanyName.Text.Trim();
                _settings.CompanyGstin = TxtGstin.Text.Trim();
                _settings.CompanyAddress = TxtCompanyAddress.Text.Trim();
                _settings.CompanyContact = TxtCompanyPhone.Text.Trim();
                _settings.CompanyEmail = TxtCompanyEmail.Text.Trim();
                // Terms are stored untrimmed, unlike the neighbouring fields, so leading and
                // trailing whitespace or blank lines in the terms box survive.
                _settings.InvoiceTerms = TxtInvoiceTerms.Text;
                _settings.InvoiceFooter = TxtInvoiceFooter.Text.Trim();

                // Save Tax & GST settings
                if (CmbDefaultTaxRate != null)
                {
                    // Text is tried first so a typed custom rate wins; "%" is removed before
                    // parsing, turning "12.5%" into 12.5.
                    string rateText = CmbDefaultTaxRate.Text;
                    string cleanRateStr = rateText?.Replace("%", "").Trim() ?? "";
                    if (!decimal.TryParse(cleanRateStr, out decimal parsedRate))
                    {
                        // If SelectedItem exists instead
                        if (CmbDefaultTaxRate.SelectedItem is ComboBoxItem selItem)
                        {
                            string? selStr = selItem.Content?.ToString()?.Replace("%", "").Trim();
                            if (!string.IsNullOrEmpty(selStr))
                            {
                                // If Text does not parse, the selected item's text is tried; if
                                // that also fails or nothing is selected, parsedRate keeps the
                                // zero that a failed TryParse leaves, so the saved rate becomes 0.
                                decimal.TryParse(selStr, out parsedRate);
                            }
                        }
                    }
                    _settings.DefaultTaxRate = parsedRate;
                }

                if (CmbDefaultTaxMode != null)
                {
                    // Tax mode stores the selected item's visible text and falls back to
                    // "Exclusive" when nothing is selected.
                    string modeStr = (CmbDefaultTaxMode.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Exclusive";
                    _settings.DefaultTaxMode = modeStr;
                }

                if (CmbTaxSystemType?.SelectedItem is ComboBoxItem sysItem)
                {
                    // The tax system is stored from the item's Tag, which is what LoadSettings and
                    // UpdateGstinLabel compare against.
                    _settings.TaxSystemType = sysItem.Tag?.ToString() ?? "GST";
                }

                // If database connection string changed, save locally first so the new connection is used
                if (dbConnChanged)
                {
                    // The new connection string is written locally and the settings cache cleared
                    // before DatabaseInitializer runs, so the initializer builds its schema
                    // against the new database; the full Save afterwards then also reaches that
                    // new database.
                    SettingsManager.SaveLocalOnly(_settings);
                    SettingsManager.ClearCache();

                    // Initialize the schema in the new database
                    DatabaseInitializer.Initialize();
                }

                // Save updated configurations to local and synced to database
                SettingsManager.Save(_settings);

                // Propagate changes globally
                if (Application.Current.MainWindow is MainWindow mw)
                {
                    // ApplyBranding is called only when the application's MainWindow is a
                    // MainWindow instance; otherwise the new name and logo appear the next time
                    // branding is applied elsewhere.
                    mw.ApplyBranding();
                }

                MessageBox.Show("Branding and system configuration saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save configuration: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Clears transactional data after two separate Yes confirmations; answering anything but
        /// Yes at either prompt returns without touching the database.
        /// </summary>
        private void BtnResetTransactions_Click(object sender, RoutedEventArgs e)
        {
            var confirmResult = MessageBox.Show(
                "⚠️ WARNING: This will permanently delete all bookings, invoicing, payments, and double-entry accounting transactions.\n\n" +
                "Do you want to proceed?",
                "Confirm Transaction Reset (Step 1 of 2)",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirmResult != MessageBoxResult.Yes) return;

            var finalConfirmResult = MessageBox.Show(
                "🛑 FINAL CONFIRMATION: Are you absolutely sure? All test transactions will be deleted. This cannot be undone.",
                "Confirm Reset (Step 2 of 2)",
                MessageBoxButton.YesNo,
                MessageBoxImage.Error);

            if (finalConfirmResult != MessageBoxResult.Yes) return;

            try
            {
                using (var db = new AppDbContext())
                {
                    // Delete rows in specific order to respect foreign key constraints, all or none
                    using var tx = db.Database.BeginTransaction();
                    // Child tables go before the tables they reference: payments and invoice items
                    // before invoices, journal entries before vouchers, bookings before guests,
                    // and guest proofs before guests.
                    db.Database.ExecuteSqlRaw("DELETE FROM ARC_Payments;");
                    db.Database.ExecuteSqlRaw("DELETE FROM ARC_InvoiceItems;");
                    db.Database.ExecuteSqlRaw("DELETE FROM ARC_Invoices;");
                    db.Database.ExecuteSqlRaw("DELETE FROM ARC_JournalEntries;");
                    db.Database.ExecuteSqlRaw("DELETE FROM ARC_JournalVouchers;");
                    db.Database.ExecuteSqlRaw("DELETE FROM ARC_PartyHallBookings;");
                    db.Database.ExecuteSqlRaw("DELETE FROM ARC_Bookings;");
                    db.Database.ExecuteSqlRaw("DELETE FROM ARC_GuestProofs;");
                    db.Database.ExecuteSqlRaw("DELETE FROM ARC_Guests;");
                    // Only the deletes are inside the transaction; the identity reseeds and the
                    // room status update below run after the commit, so their failure does not
                    // bring the deleted rows back.
                    tx.Commit();

                    // Reseed SQL ID counters back to starting values
                    var tableNames = new[] { "ARC_Payments", "ARC_InvoiceItems", "ARC_Invoices", "ARC_JournalEntries", "ARC_JournalVouchers", "ARC_PartyHallBookings", "ARC_Bookings", "ARC_GuestProofs", "ARC_Guests" };
                    foreach (var tbl in tableNames)
                    {
                        try
                        {
                            // Each table is reseeded on its own, and any error for one table is
                            // swallowed so the loop carries on with the remaining tables and the
                            // room update still runs.
                            db.Database.ExecuteSqlRaw($"DBCC CHECKIDENT ('{tbl}', RESEED, 0);");
                        }
                        catch { }
                    }

                    // Reset all rooms back to Available status
                    db.Database.ExecuteSqlRaw("UPDATE ARC_Rooms SET Status = 'Available';");

                    MessageBox.Show("Transaction data cleared successfully! All rooms are now Available.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Database reset failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Drops the whole database and rebuilds it through DatabaseInitializer after two Yes
        /// confirmations; unlike the transaction reset, nothing is spared.
        /// </summary>
        private void BtnFactoryReset_Click(object sender, RoutedEventArgs e)
        {
            var confirmResult = MessageBox.Show(
                "🔥 EXTREME WARNING: This will wipe the entire database, recreate the schema, and seed default rooms, groups, and admin/developer users.\n\n" +
                "Are you sure you want a Full Factory Reset?",
                "Confirm Factory Reset (Step 1 of 2)",
                MessageBoxButton.YesNo,
                MessageBoxImage.Error);

            if (confirmResult != MessageBoxResult.Yes) return;

            var finalConfirmResult = MessageBox.Show(
                "🚨 FINAL WARNING: ALL custom configurations, added accounts, users, and rooms will be lost. The app will return to its original clean state.\n\nReset now?",
                "Confirm Factory Reset (Step 2 of 2)",
                MessageBoxButton.YesNo,
                MessageBoxImage.Error);

            if (finalConfirmResult != MessageBoxResult.Yes) return;

            try
            {
                using (var db = new AppDbContext())
                {
                    // Drop the database
                    db.Database.EnsureDeleted();

                    // Re-initialize schema and seed data
                    Data.DatabaseInitializer.Initialize();

                    // Re-seed default developer user
                    if (!db.Users.Any(u => u.Username == "developer"))
                    {
                        // The developer account is added only when the initializer has not already
                        // created a user named "developer", using the context that was opened
                        // before the database was dropped.
                        db.Users.Add(new User
                        {
                            Username = "developer",
                            PasswordHash = "<DEVELOPER_PASSWORD>",
                            FullName = "Developer Account",
                            Role = "Developer",
                            IsActive = true
                        });
                        db.SaveChanges();
                    }

                    MessageBox.Show("Database factory reset completed successfully! The app is now in its default seeded state.", "Factory Reset Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Factory reset failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rebuilds the role list from _settings.Roles while keeping the user's current role
        /// selected if it still exists, or otherwise selecting the first role.
        /// </summary>
        private void LoadRolesInSelector()
        {
            if (CmbRoleSelector == null) return;

            // The handler is detached while the list is cleared and refilled so the intermediate
            // selection changes do not reload checkboxes; this is why LoadSettings calls
            // LoadRoleVisibility itself afterwards.
            CmbRoleSelector.SelectionChanged -= CmbRoleSelector_SelectionChanged;

            string? currentSelection = CmbRoleSelector.SelectedItem?.ToString();
            CmbRoleSelector.Items.Clear();

            if (_settings.Roles != null)
            {
                foreach (var r in _settings.Roles)
                {
                    CmbRoleSelector.Items.Add(r.RoleName);
                }
            }

            // Items are plain role-name strings, so the previous selection is found again by
            // string equality; if Roles is null or empty the box stays empty with nothing
            // selected.
            if (currentSelection != null && CmbRoleSelector.Items.Contains(currentSelection))
            {
                CmbRoleSelector.SelectedItem = currentSelection;
            }
            else if (CmbRoleSelector.Items.Count > 0)
            {
                CmbRoleSelector.SelectedIndex = 0;
            }

            CmbRoleSelector.SelectionChanged += CmbRoleSelector_SelectionChanged;
        }

        /// <summary>
        /// Copies the module and dashboard checkboxes into the selected role's visibility settings,
        /// saves, and asks the main window to reapply module visibility.
        /// </summary>
        private void BtnSaveModules_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string? role = CmbRoleSelector.SelectedItem?.ToString();
                if (string.IsNullOrEmpty(role))
                {
                    MessageBox.Show("Please select a role to configure.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Roles are looked up ignoring case; a role name with no entry yet gets a new
                // RoleConfig appended, creating the list if it is null.
                var roleConfig = _settings.Roles?.FirstOrDefault(r => r.RoleName.Equals(role, StringComparison.OrdinalIgnoreCase));
                if (roleConfig == null)
                {
                    roleConfig = new RoleConfig { RoleName = role };
                    _settings.Roles ??= new List<RoleConfig>();
                    _settings.Roles.Add(roleConfig);
                }

                var v = roleConfig.Visibility;
                v.ShowRoomsModule = ChkShowRooms.IsChecked ?? true;
                v.ShowBookingsModule = ChkShowBookings.IsChecked ?? true;
                v.ShowCheckInOutModule = ChkShowCheckInOut.IsChecked ?? true;
                v.ShowPartyHallModule = ChkShowPartyHall.IsChecked ?? true;
                v.ShowHallAvailabilityModule = ChkShowHallAvailability.IsChecked ?? true;
                // Some checkboxes are null-checked and others are not; for a null one the role
                // keeps its previous value for that module, and indeterminate states count as
                // visible.
                if (ChkShowGuestHistory != null) v.ShowGuestHistoryModule = ChkShowGuestHistory.IsChecked ?? true;
                v.ShowInvoicesModule = ChkShowInvoices.IsChecked ?? true;
                v.ShowPaymentsModule = ChkShowPayments.IsChecked ?? true;
                if (ChkShowCafePOS != null) v.ShowCafePOSModule = ChkShowCafePOS.IsChecked ?? true;
                if (ChkShowCafeProducts != null) v.ShowCafeProductsModule = ChkShowCafeProducts.IsChecked ?? true;
                if (ChkShowAccountGroups != null) v.ShowAccountGroupsModule = ChkShowAccountGroups.IsChecked ?? true;
                if (ChkShowAccountsMaster != null) v.ShowAccountsMasterModule = ChkShowAccountsMaster.IsChecked ?? true;
                if (ChkShowJournalVoucher != null) v.ShowJournalVoucherModule = ChkShowJournalVoucher.IsChecked ?? true;
                if (ChkShowLedger != null) v.ShowLedgerModule = ChkShowLedger.IsChecked ?? true;
                v.ShowReportsModule = ChkShowReports.IsChecked ?? true;
                v.ShowUsersModule = ChkShowUsers.IsChecked ?? true;
                v.ShowWhatsappModule = ChkShowWhatsapp.IsChecked ?? true;
                
                // The four dashboard section flags are stored on the same visibility object as the
                // module flags.
                v.ShowDashRoomStats = ChkShowDashRoomStats.IsChecked ?? true;
                v.ShowDashRevenueStats = ChkShowDashRevenueStats.IsChecked ?? true;
                v.ShowDashActiveBookings = ChkShowDashActiveBookings.IsChecked ?? true;
                v.ShowDashAnalytics = ChkShowDashAnalytics.IsChecked ?? true;

                // The whole settings object is saved, so values previously assigned by other
                // cards' save handlers are written again alongside the module changes.
                SettingsManager.Save(_settings);

                if (System.Windows.Application.Current.MainWindow is MainWindow mw)
                {
                    // ApplyModuleVisibility runs only when the application's MainWindow is a
                    // MainWindow; otherwise the new visibility is saved but not applied to the
                    // open window.
                    mw.ApplyModuleVisibility();
                }

                MessageBox.Show($"Modules and Dashboard configuration for role '{role}' saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save modules configuration: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fills the module and dashboard checkboxes from the selected role's visibility, using a
        /// fresh RoleVisibility's default values when the role has no saved entry.
        /// </summary>
        private void LoadRoleVisibility()
        {
            // ChkShowRooms is checked as a proxy for the checkbox set being created, since this
            // also runs from the selector's event, which can fire before all named controls exist.
            if (_settings == null || CmbRoleSelector == null || ChkShowRooms == null) return;

            string? role = CmbRoleSelector.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(role)) return;

            var roleConfig = _settings.Roles?.FirstOrDefault(r => r.RoleName.Equals(role, StringComparison.OrdinalIgnoreCase));
            var v = roleConfig?.Visibility ?? new RoleVisibility();

            ChkShowRooms.IsChecked = v.ShowRoomsModule;
            ChkShowBookings.IsChecked = v.ShowBookingsModule;
            ChkShowCheckInOut.IsChecked = v.ShowCheckInOutModule;
            ChkShowPartyHall.IsChecked = v.ShowPartyHallModule;
            ChkShowHallAvailability.IsChecked = v.ShowHallAvailabilityModule;
            if (ChkShowGuestHistory != null) ChkShowGuestHistory.IsChecked = v.ShowGuestHistoryModule;
            ChkShowInvoices.IsChecked = v.ShowInvoicesModule;
            ChkShowPayments.IsChecked = v.ShowPaymentsModule;
            if (ChkShowCafePOS != null) ChkShowCafePOS.IsChecked = v.ShowCafePOSModule;
            if (ChkShowCafeProducts != null) ChkShowCafeProducts.IsChecked = v.ShowCafeProductsModule;
            if (ChkShowAccountGroups != null) ChkShowAccountGroups.IsChecked = v.ShowAccountGroupsModule;
            if (ChkShowAccountsMaster != null) ChkShowAccountsMaster.IsChecked = v.ShowAccountsMasterModule;
            if (ChkShowJournalVoucher != null) ChkShowJournalVoucher.IsChecked = v.ShowJournalVoucherModule;
            if (ChkShowLedger != null) ChkShowLedger.IsChecked = v.ShowLedgerModule;
            ChkShowReports.IsChecked = v.ShowReportsModule;
            ChkShowUsers.IsChecked = v.ShowUsersModule;
            ChkShowWhatsapp.IsChecked = v.ShowWhatsappModule;
            
            ChkShowDashRoomStats.IsChecked = v.ShowDashRoomStats;
            ChkShowDashRevenueStats.IsChecked = v.ShowDashRevenueStats;
            ChkShowDashActiveBookings.IsChecked = v.ShowDashActiveBookings;
            ChkShowDashAnalytics.IsChecked = v.ShowDashAnalytics;
        }

        /// <summary>
        /// Each time another role is picked, its stored flags replace whatever is currently ticked,
        /// so unsaved checkbox changes for the previous role are discarded.
        /// </summary>
        private void CmbRoleSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadRoleVisibility();
        }

        /// <summary>
        /// Ticks checkboxes to match a preset but saves nothing; the choice only takes effect when
        /// BtnSaveModules_Click runs, and the dashboard section checkboxes are left untouched.
        /// </summary>
        private void CmbModulePreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbModulePreset?.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                string preset = item.Tag.ToString() ?? "";
                if (string.IsNullOrEmpty(preset)) return;

                // "All" switches every flag on. For "Cafe", only the two cafe modules and the four
                // accounting screens are ticked, while rooms, bookings, invoices, payments,
                // reports, WhatsApp and users are cleared.
                bool isAll = preset == "All";
                bool cafe = preset == "Cafe" || isAll;
                bool hotel = preset == "Hotel" || isAll;
                bool accounts = preset == "Accounts" || isAll;

                if (ChkShowRooms != null) ChkShowRooms.IsChecked = hotel;
                if (ChkShowBookings != null) ChkShowBookings.IsChecked = hotel;
                if (ChkShowCheckInOut != null) ChkShowCheckInOut.IsChecked = hotel;
                if (ChkShowPartyHall != null) ChkShowPartyHall.IsChecked = hotel;
                if (ChkShowHallAvailability != null) ChkShowHallAvailability.IsChecked = hotel;
                if (ChkShowGuestHistory != null) ChkShowGuestHistory.IsChecked = hotel;
                // Invoices follow either the hotel or the accounts preset, while payments and
                // reports are on only for accounts or All.
                if (ChkShowInvoices != null) ChkShowInvoices.IsChecked = hotel || accounts;
                if (ChkShowPayments != null) ChkShowPayments.IsChecked = accounts || isAll;

                if (ChkShowCafePOS != null) ChkShowCafePOS.IsChecked = cafe;
                if (ChkShowCafeProducts != null) ChkShowCafeProducts.IsChecked = cafe;

                if (ChkShowAccountGroups != null) ChkShowAccountGroups.IsChecked = accounts || cafe;
                if (ChkShowAccountsMaster != null) ChkShowAccountsMaster.IsChecked = accounts || cafe;
                if (ChkShowJournalVoucher != null) ChkShowJournalVoucher.IsChecked = accounts || cafe;
                if (ChkShowLedger != null) ChkShowLedger.IsChecked = accounts || cafe;

                if (ChkShowReports != null) ChkShowReports.IsChecked = accounts || isAll;
                if (ChkShowWhatsapp != null) ChkShowWhatsapp.IsChecked = hotel || isAll;
                // User management is ticked only by the "All" preset; every single-area preset
                // clears it.
                if (ChkShowUsers != null) ChkShowUsers.IsChecked = isAll;
            }
        }

        /// <summary>
        /// Lists local and connected print queues behind a "Default Printer" entry, then selects
        /// the saved printer, the paper size and the auto-print flag.
        /// </summary>
        private void LoadPrinterSettings()
        {
            try
            {
                using var printServer = new LocalPrintServer();
                // The queue collection is disposed along with the print server, and any failure
                // while enumerating leaves a list holding only the default entry.
                using var printQueues = printServer.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });

                CmbPosPrinter.Items.Clear();
                CmbPosPrinter.Items.Add("Default Printer");
                foreach (var queue in printQueues)
                {
                    CmbPosPrinter.Items.Add(queue.Name);
                }
            }
            catch
            {
                // The list is rebuilt here because a failure partway through enumeration could
                // leave some queue names already added.
                CmbPosPrinter.Items.Clear();
                CmbPosPrinter.Items.Add("Default Printer");
            }

            if (string.IsNullOrEmpty(_settings.PosPrinterName))
            {
                CmbPosPrinter.SelectedIndex = 0;
            }
            else
            {
                // A saved printer that is no longer installed falls back to "Default Printer", so
                // saving this card afterwards would store an empty printer name.
                if (CmbPosPrinter.Items.Contains(_settings.PosPrinterName))
                {
                    CmbPosPrinter.SelectedItem = _settings.PosPrinterName;
                }
                else
                {
                    CmbPosPrinter.SelectedIndex = 0;
                }
            }

            // Only the exact string "58mm" selects the second item; anything else, including null,
            // selects the first.
            CmbPaperSize.SelectedIndex = _settings.PosThermalPaperSize == "58mm" ? 1 : 0;
            ChkAutoPrint.IsChecked = _settings.AutoPrintPosInvoice;
        }

        private void BtnSavePrinter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // "Default Printer" is a display-only entry and is stored as an empty name, which
                // LoadPrinterSettings turns back into selecting index 0.
                string selectedPrinter = CmbPosPrinter.SelectedItem?.ToString() ?? "";
                if (selectedPrinter == "Default Printer") selectedPrinter = "";

                _settings.PosPrinterName = selectedPrinter;
                // Paper size is saved from the item's visible text, defaulting to "80mm" when
                // nothing is selected.
                _settings.PosThermalPaperSize = (CmbPaperSize.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "80mm";
                _settings.AutoPrintPosInvoice = ChkAutoPrint.IsChecked ?? true;

                SettingsManager.Save(_settings);

                MessageBox.Show("Thermal Printer configuration saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save printer settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads the WhatsApp gateway card, falling back to fixed defaults when a setting is null:
        /// DirectWeb provider, "+91", empty credentials and the "hello_world" template.
        /// </summary>
        private void LoadWhatsappSettings()
        {
            // Load ComboBox Provider Selection
            if (CmbWhatsappProvider != null)
            {
                string targetProvider = _settings.WhatsappApiProvider ?? "DirectWeb";
                foreach (ComboBoxItem item in CmbWhatsappProvider.Items)
                {
                    // The saved provider is matched by substring in the display text with its
                    // spaces removed, so the stored "MetaCloudAPI" finds "Meta Cloud API".
                    if (item.Content?.ToString()?.Replace(" ", "").Contains(targetProvider, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        CmbWhatsappProvider.SelectedItem = item;
                        break;
                    }
                }
            }

            // Each box is null-checked, and only null settings are replaced by defaults; an empty
            // stored string stays empty.
            if (TxtWhatsappCountryCode != null) TxtWhatsappCountryCode.Text = _settings.WhatsappDefaultCountryCode ?? "+91";
            if (TxtWhatsappApiKey != null) TxtWhatsappApiKey.Text = _settings.WhatsappApiKey ?? "";
            if (TxtWhatsappInstanceId != null) TxtWhatsappInstanceId.Text = _settings.WhatsappInstanceId ?? "";
            if (TxtWhatsappMetaTemplate != null) TxtWhatsappMetaTemplate.Text = _settings.WhatsappMetaTemplateName ?? "hello_world";
            if (ChkWhatsappUseMetaTemplate != null) ChkWhatsappUseMetaTemplate.IsChecked = _settings.WhatsappUseMetaTemplate;
        }

        /// <summary>
        /// Saves the WhatsApp card, turning the selected provider's display text into a stored
        /// provider key.
        /// </summary>
        private void BtnSaveWhatsapp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string selectedProviderStr = (CmbWhatsappProvider.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
                // Display text is tested in the order UltraMsg, Meta, Twilio, so the first
                // substring found wins; text containing none of them, including no selection,
                // stores "DirectWeb".
                if (selectedProviderStr.Contains("UltraMsg"))
                    _settings.WhatsappApiProvider = "UltraMsg";
                else if (selectedProviderStr.Contains("Meta"))
                    _settings.WhatsappApiProvider = "MetaCloudAPI";
                else if (selectedProviderStr.Contains("Twilio"))
                    _settings.WhatsappApiProvider = "Twilio";
                else
                    _settings.WhatsappApiProvider = "DirectWeb";

                // All the gateway text boxes are trimmed before storing, and an indeterminate
                // template checkbox counts as off.
                _settings.WhatsappDefaultCountryCode = TxtWhatsappCountryCode.Text.Trim();
                _settings.WhatsappApiKey = TxtWhatsappApiKey.Text.Trim();
                _settings.WhatsappInstanceId = TxtWhatsappInstanceId.Text.Trim();
                _settings.WhatsappMetaTemplateName = TxtWhatsappMetaTemplate.Text.Trim();
                _settings.WhatsappUseMetaTemplate = ChkWhatsappUseMetaTemplate.IsChecked ?? false;

                SettingsManager.Save(_settings);

                MessageBox.Show("WhatsApp Gateway configuration saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save WhatsApp configuration: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows the stored connection string and splits it into the separate server, port,
        /// database, user and password boxes, with the flag raised so those writes do not trigger a
        /// rebuild.
        /// </summary>
        private void LoadDatabaseConnectionFields()
        {
            _isUpdatingDbFields = true;
            try
            {
                string connStr = _settings.DbConnectionString ?? "";
                if (TxtDbConnection != null) TxtDbConnection.Text = connStr;

                if (connStr.Contains("Server=", StringComparison.OrdinalIgnoreCase) || connStr.Contains("Data Source=", StringComparison.OrdinalIgnoreCase))
                {
                    // Splits on ';' and then '=', keeping only segments with exactly one '=' and
                    // trimming keys and values; keys are matched ignoring case, so "server=" and
                    // "Server=" are treated alike.
                    var dict = connStr.Split(';')
                        .Select(p => p.Split('='))
                        .Where(p => p.Length == 2)
                        .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);

                    if (dict.TryGetValue("Server", out string? serverWithPort) || dict.TryGetValue("Data Source", out serverWithPort))
                    {
                        if (serverWithPort.Contains(","))
                        {
                            var parts = serverWithPort.Split(',');
                            if (TxtDbServerIp != null) TxtDbServerIp.Text = parts[0];
                            if (TxtDbPort != null) TxtDbPort.Text = parts[1];
                        }
                        else
                        {
                            if (TxtDbServerIp != null) TxtDbServerIp.Text = serverWithPort;
                            if (TxtDbPort != null) TxtDbPort.Text = "1433";
                        }
                    }
                    // "Database" is tried before "Initial Catalog", and only "User Id" and
                    // "Password" are recognised for credentials; boxes for keys that are absent
                    // keep whatever text they already had.
                    if (dict.TryGetValue("Database", out string? db) || dict.TryGetValue("Initial Catalog", out db))
                    {
                        if (TxtDbName != null) TxtDbName.Text = db;
                    }
                    if (dict.TryGetValue("User Id", out string? usr))
                    {
                        if (TxtDbUser != null) TxtDbUser.Text = usr;
                    }
                    if (dict.TryGetValue("Password", out string? pwd))
                    {
                        if (TxtDbPassword != null) TxtDbPassword.Text = pwd;
                    }
                }
                else
                {
                    // A connection string without "Server=" or "Data Source=" leaves the boxes
                    // showing the local SQLEXPRESS defaults.
                    if (TxtDbServerIp != null) TxtDbServerIp.Text = DatabaseConnectionHelper.DefaultSqlExpressServer;
                    if (TxtDbPort != null) TxtDbPort.Text = "1433";
                    if (TxtDbName != null) TxtDbName.Text = DatabaseConnectionHelper.DefaultDatabaseName;
                }
            }
            finally
            {
                // The flag is cleared in finally so an exception while parsing cannot leave the
                // rebuild handler permanently disabled.
                _isUpdatingDbFields = false;
            }
        }

        /// <summary>
        /// Rebuilds the full connection string whenever one of the separate boxes changes, unless
        /// the change came from code that set _isUpdatingDbFields.
        /// </summary>
        private void TxtDbConnectionField_Changed(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingDbFields || TxtDbConnection == null) return;

            string server = TxtDbServerIp?.Text?.Trim() ?? "";
            string port = TxtDbPort?.Text?.Trim() ?? "1433";
            string db = TxtDbName?.Text?.Trim() ?? DatabaseConnectionHelper.DefaultDatabaseName;
            string user = TxtDbUser?.Text?.Trim() ?? "";
            string pass = TxtDbPassword?.Text?.Trim() ?? "";

            // An empty server box falls back to the local SQLEXPRESS server name, so a usable data
            // source is always produced.
            if (string.IsNullOrEmpty(server)) server = DatabaseConnectionHelper.DefaultSqlExpressServer;

            string serverDataSource = !string.IsNullOrEmpty(port) && port != "1433" && !server.Contains("\\")
                ? $"{server},{port}"
                : server;

            // A non-empty user name selects SQL authentication with the password box's value;
            // otherwise the string uses Trusted_Connection for Windows authentication. Both forms
            // add TrustServerCertificate=True.
            if (!string.IsNullOrEmpty(user))
            {
                TxtDbConnection.Text = $"Server={serverDataSource};Database={db};User Id={user};Password={pass};TrustServerCertificate=True;";
            }
            else
            {
                TxtDbConnection.Text = $"Server={serverDataSource};Database={db};Trusted_Connection=True;TrustServerCertificate=True;";
            }
        }

        /// <summary>
        /// Fills the boxes for the built-in LocalDB server and writes the helper's LocalDB
        /// connection string; nothing is saved until the system configuration card is saved.
        /// </summary>
        private void BtnSetBuiltInLocalDb_Click(object sender, RoutedEventArgs e)
        {
            _isUpdatingDbFields = true;
            if (TxtDbServerIp != null) TxtDbServerIp.Text = DatabaseConnectionHelper.DefaultLocalDbServer;
            if (TxtDbPort != null) TxtDbPort.Text = "1433";
            if (TxtDbName != null) TxtDbName.Text = DatabaseConnectionHelper.DefaultDatabaseName;
            if (TxtDbUser != null) TxtDbUser.Text = "";
            if (TxtDbPassword != null) TxtDbPassword.Text = "";
            // The flag is lowered before the connection box is assigned, so the helper's string
            // replaces whatever the per-field writes would otherwise have rebuilt.
            _isUpdatingDbFields = false;

            if (TxtDbConnection != null)
            {
                TxtDbConnection.Text = DatabaseConnectionHelper.BuildDefaultLocalDbConnectionString(DatabaseConnectionHelper.DefaultDatabaseName);
            }

            MessageBox.Show("Set database connection string to Built-in LocalDB mode! Click 'Save System Configuration' at the bottom of the card to apply.", "LocalDB Mode Set", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// After the wizard reports success, settings are reloaded and only the connection boxes
        /// are refreshed; other fields on the page keep their current text.
        /// </summary>
        private void BtnOpenDbWizard_Click(object sender, RoutedEventArgs e)
        {
            var wizard = new DbConnectionWindow(null);
            if (wizard.ShowDialog() == true)
            {
                _settings = SettingsManager.Load();
                LoadDatabaseConnectionFields();
                MessageBox.Show("Database configuration updated and connected successfully!", "Database Connected", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Same as the LocalDB button but targets the local SQLEXPRESS instance through the
        /// helper's local SQL connection string builder; saving is again left to the user.
        /// </summary>
        private void BtnSetLocalDb_Click(object sender, RoutedEventArgs e)
        {
            _isUpdatingDbFields = true;
            if (TxtDbServerIp != null) TxtDbServerIp.Text = DatabaseConnectionHelper.DefaultSqlExpressServer;
            if (TxtDbPort != null) TxtDbPort.Text = "1433";
            if (TxtDbName != null) TxtDbName.Text = DatabaseConnectionHelper.DefaultDatabaseName;
            if (TxtDbUser != null) TxtDbUser.Text = "";
            if (TxtDbPassword != null) TxtDbPassword.Text = "";
            _isUpdatingDbFields = false;

            if (TxtDbConnection != null)
            {
                TxtDbConnection.Text = DatabaseConnectionHelper.BuildLocalSqlConnectionString(DatabaseConnectionHelper.DefaultSqlExpressServer, DatabaseConnectionHelper.DefaultDatabaseName);
            }
            MessageBox.Show("Set database connection string to Local SQLEXPRESS mode! Click 'Save System Configuration' at the bottom of the card to apply.", "Local SQLEXPRESS Set", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Tests whatever is currently in the connection box, saved or not, and shows the helper's
        /// message for either outcome.
        /// </summary>
        private void BtnTestDbConnection_Click(object sender, RoutedEventArgs e)
        {
            string connStr = TxtDbConnection?.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(connStr))
            {
                MessageBox.Show("Please enter a valid connection string.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var res = DatabaseConnectionHelper.TestConnection(connStr, 6);
            if (res.Success)
            {
                MessageBox.Show(res.Message, "Database Connection Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show($"❌ CONNECTION FAILED!\n\n{res.Message}\n\nTips:\n1. Check if the Server Name / IP is correct.\n2. For LAN connections, ensure SQL Server TCP/IP is enabled and Firewall allows Port 1433.", "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private bool RunCommandSilent(string command, string args)
        {
            try
            {
                // UseShellExecute with the "runas" verb asks for elevation, and declining the
                // prompt throws and reaches the catch. The call waits for the process to exit, so
                // consecutive commands run in order. Only a zero exit code counts as success.
                using var p = Process.Start(new ProcessStartInfo
                {
                    FileName = command,
                    Arguments = args,
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                p?.WaitForExit();
                // A process that could not be started (p is null) also falls through to the notice
                // and returns false.
                if (p?.ExitCode == 0) return true;
                MessageBox.Show($"Notice: {command} exited with code {p?.ExitCode}.", "System Command", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Notice: {ex.Message}", "System Command", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return false;
        }

        /// <summary>
        /// Adds an inbound TCP 1433 allow rule through netsh; the success message appears only if
        /// netsh exits with code 0.
        /// </summary>
        private void BtnFixFirewall_Click(object sender, RoutedEventArgs e)
        {
            if (RunCommandSilent("netsh", "advfirewall firewall add rule name=\"SQL Server Port 1433\" dir=in action=allow protocol=TCP localport=1433"))
                MessageBox.Show("✅ Windows Firewall Inbound Rule for SQL Server Port 1433 configured successfully!", "Firewall Configured", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnStartSqlBrowser_Click(object sender, RoutedEventArgs e)
        {
            bool configured = RunCommandSilent("sc", "config SQLBrowser start= auto");
            // The service is configured first and started second; both commands always run, and
            // success is reported only when both returned true.
            if (RunCommandSilent("net", "start SQLBrowser") && configured)
                MessageBox.Show("✅ SQL Server Browser service enabled and started successfully!", "SQL Browser Running", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Sets the sa password through sqlcmd against the local SQLEXPRESS instance using Windows
        /// authentication, then enables the login; an empty or whitespace-only entry, or a
        /// cancelled prompt, does nothing.
        /// </summary>
        private void BtnEnableSaAccount_Click(object sender, RoutedEventArgs e)
        {
            string pass = Microsoft.VisualBasic.Interaction.InputBox("Enter the password for SQL Server 'sa' account:", "Set 'sa' Password", "");
            if (string.IsNullOrWhiteSpace(pass)) return;

            // Double quotes are refused because the whole query is passed to sqlcmd inside a
            // double-quoted -Q argument.
            if (pass.Contains('"'))
            {
                MessageBox.Show("The password cannot contain double quotes.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Single quotes are doubled for the T-SQL string literal, so a password of a'b is sent
            // as 'a''b'.
            string sqlPass = pass.Replace("'", "''");

            if (RunCommandSilent("sqlcmd", $"-S .\\SQLEXPRESS -E -Q \"ALTER LOGIN sa WITH PASSWORD = '{sqlPass}'; ALTER LOGIN sa ENABLE;\""))
                MessageBox.Show("✅ SQL Server 'sa' user account enabled with password successfully!", "Account Enabled", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnRestartSqlServer_Click(object sender, RoutedEventArgs e)
        {
            // The stop result is ignored so an already stopped service still gets started; only
            // the start command decides whether success is shown.
            RunCommandSilent("net", "stop MSSQL$SQLEXPRESS");
            if (RunCommandSilent("net", "start MSSQL$SQLEXPRESS"))
                MessageBox.Show("✅ SQL Server service restarted successfully!", "Service Restarted", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void CmbTaxSystemType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateGstinLabel();
        }

        /// <summary>
        /// Switches the registration-number label text between VAT wording and GST wording, based
        /// on the selected tax system.
        /// </summary>
        private void UpdateGstinLabel()
        {
            if (LblGstin == null) return;

            // The selected item's Tag wins, with the saved setting as fallback; "VAT" in any
            // letter case picks the TRN label, and any other value, including null, keeps the
            // GSTIN label.
            string sysType = (CmbTaxSystemType?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? _settings.TaxSystemType;
            if (string.Equals(sysType, "VAT", System.StringComparison.OrdinalIgnoreCase))
            {
                LblGstin.Content = "TRN / VAT Registration No:";
            }
            else
            {
                LblGstin.Content = "GSTIN / Tax Registration No:";
            }
        }

        /// <summary>
        /// Shows this machine's hardware ID, seeds the date pickers and colours the status card by
        /// license type; every exception is swallowed so a license lookup failure leaves the card
        /// partly filled instead of breaking the page.
        /// </summary>
        private void LoadLicensingInfo()
        {
            try
            {
                if (TxtDevLocalHwId != null)
                {
                    TxtDevLocalHwId.Text = LicenseService.GetHardwareId();
                }

                var status = LicenseService.GetLicenseStatus();

                if (DpDevExpiryDate != null)
                {
                    // DateTime.MaxValue as the expiry date is replaced by today plus 30 days, so
                    // the picker never shows that sentinel date.
                    DpDevExpiryDate.SelectedDate = status.ExpirationDate != DateTime.MaxValue
                        ? status.ExpirationDate
                        : DateTime.Today.AddDays(30);
                }

                // The client key date is seeded only while empty, so reloading after a license
                // action keeps a date the developer already chose.
                if (DpClientExpiryDate != null && !DpClientExpiryDate.SelectedDate.HasValue)
                {
                    DpClientExpiryDate.SelectedDate = DateTime.Today.AddMonths(1);
                }

                if (TxtDevStatusBadge != null && TxtDevCurrentExpiry != null && BdrDevLicenseStatus != null)
                {
                    // Lifetime, Trial and ClockTampered each get their own colours and text; every
                    // other type falls into the final branch, which shows the expired-and-locked
                    // state.
                    if (status.Type == LicenseType.Lifetime)
                    {
                        BdrDevLicenseStatus.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#DCFCE7")!;
                        BdrDevLicenseStatus.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#22C55E")!;
                        TxtDevStatusBadge.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#15803D")!;
                        TxtDevStatusBadge.Text = "💎 PRO / LIFETIME LICENSE ACTIVATED";
                        TxtDevCurrentExpiry.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#166534")!;
                        TxtDevCurrentExpiry.Text = "Expiration: Never (Lifetime Access)";
                    }
                    else if (status.Type == LicenseType.Trial)
                    {
                        BdrDevLicenseStatus.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#FEF3C7")!;
                        BdrDevLicenseStatus.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#F59E0B")!;
                        TxtDevStatusBadge.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#B45309")!;
                        TxtDevStatusBadge.Text = $"⏳ ACTIVE: {status.DaysRemaining} Days Remaining";
                        TxtDevCurrentExpiry.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#78350F")!;
                        TxtDevCurrentExpiry.Text = $"License Expiration Date: {status.ExpirationDate:yyyy-MM-dd}";
                    }
                    else if (status.Type == LicenseType.ClockTampered)
                    {
                        BdrDevLicenseStatus.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#FEE2E2")!;
                        BdrDevLicenseStatus.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#EF4444")!;
                        TxtDevStatusBadge.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#B91C1C")!;
                        TxtDevStatusBadge.Text = "⚠️ SYSTEM CLOCK TAMPERED / LOCKED";
                        TxtDevCurrentExpiry.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#991B1B")!;
                        TxtDevCurrentExpiry.Text = "Clock rollback detected. Click 'Clear Tamper Lock' below to restore.";
                    }
                    else
                    {
                        BdrDevLicenseStatus.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#FEE2E2")!;
                        BdrDevLicenseStatus.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#EF4444")!;
                        TxtDevStatusBadge.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#B91C1C")!;
                        TxtDevStatusBadge.Text = "❌ LICENSE EXPIRED / LOCKED";
                        TxtDevCurrentExpiry.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#991B1B")!;
                        TxtDevCurrentExpiry.Text = $"Expired on: {status.ExpirationDate:yyyy-MM-dd}. Login restricted for regular users.";
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Prefers the application's MainWindow and, when that is not a MainWindow, takes the first
        /// open MainWindow; returns null when none exists so callers skip the header refresh.
        /// </summary>
        private MainWindow? GetMainWindow()
        {
            return System.Windows.Application.Current?.MainWindow as MainWindow
                ?? System.Windows.Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault();
        }

        /// <summary>
        /// Applies the developer-chosen expiry date at midnight of that day, then refreshes both
        /// this page's license card and the main window header.
        /// </summary>
        private void BtnDevApplyExpiry_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!DpDevExpiryDate.SelectedDate.HasValue)
            {
                System.Windows.MessageBox.Show("Please select an expiry date from the calendar.", "Date Required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            DateTime targetDate = DpDevExpiryDate.SelectedDate.Value.Date;
            LicenseService.SetExpiryDate(targetDate);
            LoadLicensingInfo();
            GetMainWindow()?.RefreshLicenseHeader();
            System.Windows.MessageBox.Show($"✅ License Expiry Date set to {targetDate:yyyy-MM-dd} successfully!\n\nWhen this date is reached, non-developer login will be strictly restricted.", "Expiry Date Applied", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        /// <summary>
        /// The quick buttons all follow the same steps: set expiry relative to today, reload the
        /// license card, refresh the header, and confirm.
        /// </summary>
        private void BtnDevReset7_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LicenseService.SetExpiryDate(DateTime.Today.AddDays(7));
            LoadLicensingInfo();
            GetMainWindow()?.RefreshLicenseHeader();
            System.Windows.MessageBox.Show("✅ License set to expire in 7 Days!", "License Updated", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        private void BtnDevReset15_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LicenseService.SetExpiryDate(DateTime.Today.AddDays(15));
            LoadLicensingInfo();
            GetMainWindow()?.RefreshLicenseHeader();
            System.Windows.MessageBox.Show("✅ License set to expire in 15 Days!", "License Updated", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        private void BtnDevReset30_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LicenseService.SetExpiryDate(DateTime.Today.AddDays(30));
            LoadLicensingInfo();
            GetMainWindow()?.RefreshLicenseHeader();
            System.Windows.MessageBox.Show("✅ License set to expire in 30 Days!", "License Updated", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        /// <summary>
        /// AddMonths clamps to the last valid day, so from 31 January three months later is 30
        /// April.
        /// </summary>
        private void BtnDevAdd3Months_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DateTime targetDate = DateTime.Today.AddMonths(3);
            LicenseService.SetExpiryDate(targetDate);
            LoadLicensingInfo();
            GetMainWindow()?.RefreshLicenseHeader();
            System.Windows.MessageBox.Show($"✅ License set to expire in 3 Months (Expires: {targetDate:yyyy-MM-dd})!", "License Updated", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        private void BtnDevAdd6Months_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DateTime targetDate = DateTime.Today.AddMonths(6);
            LicenseService.SetExpiryDate(targetDate);
            LoadLicensingInfo();
            GetMainWindow()?.RefreshLicenseHeader();
            System.Windows.MessageBox.Show($"✅ License set to expire in 6 Months (Expires: {targetDate:yyyy-MM-dd})!", "License Updated", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        private void BtnDevAdd1Year_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DateTime targetDate = DateTime.Today.AddYears(1);
            LicenseService.SetExpiryDate(targetDate);
            LoadLicensingInfo();
            GetMainWindow()?.RefreshLicenseHeader();
            System.Windows.MessageBox.Show($"✅ License set to expire in 1 Year (Expires: {targetDate:yyyy-MM-dd})!", "License Updated", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        /// <summary>
        /// Generates a lifetime key for this machine's own hardware ID and activates it; on a
        /// failed activation nothing is refreshed and no message is shown.
        /// </summary>
        private void BtnDevActivateLifetime_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string machineKey = LicenseService.GenerateLifetimeKey(LicenseService.GetHardwareId());
            var activationResult = LicenseService.ActivateLicense(machineKey);
            bool success = activationResult.Success;
            if (success)
            {
                LoadLicensingInfo();
                GetMainWindow()?.RefreshLicenseHeader();
                System.Windows.MessageBox.Show($"✅ Lifetime License successfully activated for this machine!\n\nKey: {machineKey}", "Lifetime Activated", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// After confirmation, LicenseService.ForceExpire is called and the card and header are
        /// refreshed to show the locked state.
        /// </summary>
        private void BtnDevDeactivate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show("Are you sure you want to forcibly expire and lock the license on this machine?\n\nNon-developer login will be blocked immediately.", "Deactivate / Expire Software", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes)
            {
                LicenseService.ForceExpire();
                LoadLicensingInfo();
                GetMainWindow()?.RefreshLicenseHeader();
                System.Windows.MessageBox.Show("🚫 License expired and locked! Regular users can no longer log in.", "Software Locked", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Clears the clock-tamper lock through LicenseService and refreshes the card, which should
        /// move out of the tampered branch if the service now reports another type.
        /// </summary>
        private void BtnDevClearTamper_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LicenseService.ClearClockTamperLock();
            LoadLicensingInfo();
            GetMainWindow()?.RefreshLicenseHeader();
            System.Windows.MessageBox.Show("🔓 Clock-tamper security lock has been cleared! System date markers synchronized with current time.", "Lock Cleared", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        /// <summary>
        /// The expiry date panel is shown only while the expiry-key option is checked; the null
        /// check covers the handler running before the panel field is assigned.
        /// </summary>
        private void RbKeyType_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (PnlClientExpiryDate == null) return;
            PnlClientExpiryDate.Visibility = RbKeyExpiry?.IsChecked == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// The client quick buttons only fill the date picker relative to today; no key is produced
        /// until Generate is clicked.
        /// </summary>
        private void BtnClientQuick1Mo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DpClientExpiryDate.SelectedDate = DateTime.Today.AddMonths(1);
        }

        private void BtnClientQuick3Mo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DpClientExpiryDate.SelectedDate = DateTime.Today.AddMonths(3);
        }

        private void BtnClientQuick6Mo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DpClientExpiryDate.SelectedDate = DateTime.Today.AddMonths(6);
        }

        private void BtnClientQuick1Yr_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DpClientExpiryDate.SelectedDate = DateTime.Today.AddYears(1);
        }

        /// <summary>
        /// Builds a license key for another machine from its hardware ID, either time-limited or
        /// lifetime, shows it, and copies it to the clipboard.
        /// </summary>
        private void BtnGenerateClientKey_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string clientHwId = TxtTargetClientHwId?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(clientHwId))
            {
                System.Windows.MessageBox.Show("Please enter the client's Hardware ID.", "ID Required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            string generatedKey;
            // The expiry option needs a picked date and uses only its date part; when the option
            // is not checked, a lifetime key is produced instead.
            if (RbKeyExpiry?.IsChecked == true)
            {
                if (!DpClientExpiryDate.SelectedDate.HasValue)
                {
                    System.Windows.MessageBox.Show("Please select an expiry date for the client's key.", "Date Required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                DateTime expDate = DpClientExpiryDate.SelectedDate.Value.Date;
                generatedKey = LicenseService.GenerateExpiryKey(clientHwId, expDate);
            }
            else
            {
                generatedKey = LicenseService.GenerateLifetimeKey(clientHwId);
            }

            if (TxtGeneratedClientKey != null)
            {
                TxtGeneratedClientKey.Text = generatedKey;
            }

            // The key is copied to the clipboard even when the display box is missing, so it is
            // always available to paste.
            System.Windows.Clipboard.SetText(generatedKey);
            System.Windows.MessageBox.Show($"✅ License Key generated and copied to clipboard!\n\nKey: {generatedKey}\n\nClient can enter this key in License Activation window to activate.", "Key Generated", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
    }
}
