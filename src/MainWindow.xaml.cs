/*
 * Main shell window: after login it shows the signed-in user, applies branding and per-role module
 * visibility from saved settings, and hosts pages in a frame. Navigation buttons carry a page key
 * in their Tag. Nav_Click passes that key to Navigate, which highlights the matching button,
 * builds the page once and reuses it after that. A 60-second dispatcher timer re-reads the license
 * status and refreshes the header banner; for a non-Developer user with an invalid license it logs
 * out and swaps to the login window. Closing the window while a user is signed in can prompt for a
 * SQL Server database backup.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Rooms.Helpers;
using Rooms.Services;
using Rooms.Views.Accounts;
using Rooms.Views.Bookings;
using Rooms.Views.Dashboard;
using Rooms.Views.Invoices;
using Rooms.Views.PartyHall;
using Rooms.Views.Reports;
using Rooms.Views.Rooms;
using Rooms.Views.Whatsapp;

namespace Rooms
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created and started in the constructor. Both logout paths stop it before showing a
        /// message box and closing, so it cannot tick against a window that is going away.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _licenseCheckTimer;

        /// <summary>
        /// InitializeComponent must run first because every later step writes to named controls.
        /// The timer starts only after the first banner refresh and the Dashboard navigation.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // With no current user, the null-conditionals leave the name and role blank, so the
            // text shows only the icon and empty parentheses.
            TxtCurrentUser.Text = $"👤 {SessionManager.CurrentUser?.FullName} ({SessionManager.CurrentUser?.Role})";
            // The match is exact and case-sensitive. For any other role the button keeps whatever
            // visibility the XAML gives it.
            if (SessionManager.CurrentUser?.Role == "Developer")
            {
                BtnDeveloperPanel.Visibility = Visibility.Visible;
            }
            ApplyBranding();
            ApplyModuleVisibility();
            RefreshLicenseHeader();
            Navigate("Dashboard");

            // Periodically re-check the license while the application is running
            _licenseCheckTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            // A DispatcherTimer raises Tick on the UI thread, so the handler can touch controls
            // without marshalling.
            _licenseCheckTimer.Tick += (s, e) => CheckRuntimeLicenseExpiry();
            _licenseCheckTimer.Start();
        }

        /// <summary>
        /// Developers are never logged out, whatever the status. Any exception is swallowed, so a
        /// failed check leaves the session running and the timer keeps ticking.
        /// </summary>
        private void CheckRuntimeLicenseExpiry()
        {
            try
            {
                var status = LicenseService.GetLicenseStatus();
                // The banner is refreshed on every tick, even while the license is valid, so the
                // trial days-left count stays current. RefreshLicenseHeader reads the status again
                // on its own.
                RefreshLicenseHeader();

                if (!status.IsValid && SessionManager.CurrentUser?.Role != "Developer")
                {
                    // MessageBox.Show runs a nested message loop, and a running DispatcherTimer
                    // would keep firing inside it. Stopping the timer here prevents repeated
                    // notices.
                    _licenseCheckTimer?.Stop();
                    SessionManager.Logout();

                    // ClockTampered gets the security text. Any other invalid type is reported as
                    // expired, with its expiration date in yyyy-MM-dd form.
                    string message = status.Type == LicenseType.ClockTampered
                        ? "⚠\uFE0F Security Alert: System clock rollback detected! The application has been locked. Returning to login."
                        : $"❌ Software license expired on {status.ExpirationDate:yyyy-MM-dd}. Returning to login.";
                    MessageBox.Show(message, "License Notice", MessageBoxButton.OK, MessageBoxImage.Warning);

                    var loginWindow = new Rooms.Views.Login.LoginWindow();
                    // Pointing Application.Current.MainWindow at the login window before this one
                    // closes means the app does not lose its main window. Under
                    // ShutdownMode.OnMainWindowClose, this keeps the process alive.
                    Application.Current.MainWindow = loginWindow;
                    loginWindow.Show();
                    // Close raises Window_Closing. That handler skips the backup prompt only if
                    // CurrentUser is null at that point.
                    this.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Status types are tested in the order Lifetime, Trial, ClockTampered; each match sets
        /// colours and text and returns. For a trial with DaysRemaining 5, the text reads "5d Left"
        /// followed by the expiration date.
        /// </summary>
        public void RefreshLicenseHeader()
        {
            var status = LicenseService.GetLicenseStatus();

            if (status.Type == LicenseType.Lifetime)
            {
                SetLicenseBannerColors("#DCFCE7", "#22C55E", "#15803D");
                TxtLicenseBanner.Text = "💎 PRO / Lifetime Licensed";
                return;
            }

            if (status.Type == LicenseType.Trial)
            {
                SetLicenseBannerColors("#FEF3C7", "#F59E0B", "#B45309");
                TxtLicenseBanner.Text = $"⏳ LICENSE: {status.DaysRemaining}d Left ({status.ExpirationDate:yyyy-MM-dd})";
                return;
            }

            if (status.Type == LicenseType.ClockTampered)
            {
                SetLicenseBannerColors("#FEE2E2", "#EF4444", "#B91C1C");
                TxtLicenseBanner.Text = "⚠\uFE0F CLOCK TAMPERED / LOCKED";
                return;
            }

            // Any type not matched above falls through to this expired banner. It uses the same
            // colour set as the tampered case.
            SetLicenseBannerColors("#FEE2E2", "#EF4444", "#B91C1C");
            TxtLicenseBanner.Text = $"❌ EXPIRED ({status.ExpirationDate:yyyy-MM-dd})";
        }

        /// <summary>
        /// Each hex string is parsed by ColorConverter into a brush. Background and border go on
        /// the banner button, foreground on its text block.
        /// </summary>
        private void SetLicenseBannerColors(string background, string border, string foreground)
        {
            BtnLicenseStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(background));
            BtnLicenseStatus.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(border));
            TxtLicenseBanner.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(foreground));
        }

        /// <summary>
        /// ShowDialog blocks until the activation window closes. The refresh afterwards lets a
        /// newly entered license show at once.
        /// </summary>
        private void BtnLicenseStatus_Click(object sender, RoutedEventArgs e)
        {
            new Rooms.Views.Login.LicenseActivationWindow().ShowDialog();
            RefreshLicenseHeader();
        }

        /// <summary>
        /// Re-reads settings on every call, so it can be called again after role settings change. A
        /// null user is treated as Receptionist.
        /// </summary>
        public void ApplyModuleVisibility()
        {
            var settings = SettingsManager.Load();
            string currentRole = SessionManager.CurrentUser?.Role ?? "Receptionist";

            // Find visibility for active user role
            RoleVisibility vis;
            // The Developer set is built in code with every flag true, so saved settings can never
            // hide a module from that role.
            if (currentRole == "Developer")
            {
                // MASTER full access: Developers see and access EVERY single module under ALL screens/pages always
                vis = new RoleVisibility
                {
                    // Rooms / Hotel screens
                    ShowRoomsModule = true, ShowBookingsModule = true, ShowCheckInOutModule = true, 
                    ShowPartyHallModule = true, ShowHallAvailabilityModule = true, ShowGuestHistoryModule = true,
                    
                    // Invoices & Payments screens
                    ShowInvoicesModule = true, ShowPaymentsModule = true,

                    // Cafe / POS screens
                    ShowCafePOSModule = true, ShowCafeProductsModule = true,

                    // Accounts screens
                    ShowAccountGroupsModule = true, ShowAccountsMasterModule = true, 
                    ShowJournalVoucherModule = true, ShowLedgerModule = true, ShowReportsModule = true,

                    // Admin screens
                    ShowUsersModule = true, ShowWhatsappModule = true
                };
            }
            else
            {
                // Role names match case-insensitively and the first match wins. If Roles is null
                // or no role matches, a default RoleVisibility is used, and its own defaults
                // decide what shows.
                vis = settings.Roles?.FirstOrDefault(r => r.RoleName.Equals(currentRole, StringComparison.OrdinalIgnoreCase))?.Visibility 
                      ?? new RoleVisibility();
            }
            
            BtnNavRooms.Visibility = vis.ShowRoomsModule ? Visibility.Visible : Visibility.Collapsed;
            BtnNavBookings.Visibility = vis.ShowBookingsModule ? Visibility.Visible : Visibility.Collapsed;
            BtnNavCheckInOut.Visibility = vis.ShowCheckInOutModule ? Visibility.Visible : Visibility.Collapsed;
            BtnNavPartyHall.Visibility = vis.ShowPartyHallModule ? Visibility.Visible : Visibility.Collapsed;
            BtnNavHallAvailability.Visibility = vis.ShowHallAvailabilityModule ? Visibility.Visible : Visibility.Collapsed;
            
            // Hotel Billing / Invoices are part of Hotel Operations workflow
            bool hasHotelAccess = vis.ShowRoomsModule || vis.ShowBookingsModule || vis.ShowCheckInOutModule || 
                                 vis.ShowPartyHallModule || vis.ShowHallAvailabilityModule || vis.ShowGuestHistoryModule;
            // The hotel invoice button needs both the invoice flag and at least one hotel flag.
            // With ShowInvoicesModule true and every hotel flag false, it stays hidden while the
            // all-invoices button under Accounts is shown.
            BtnNavInvoices.Visibility = (hasHotelAccess && vis.ShowInvoicesModule) ? Visibility.Visible : Visibility.Collapsed;
            BtnNavGuestHistory.Visibility = vis.ShowGuestHistoryModule ? Visibility.Visible : Visibility.Collapsed;

            // POS & Grid are operational sub-features included inside Cafe (Sales Point)
            bool hasCafeAccess = vis.ShowCafePOSModule;
            bool hasProductsAccess = vis.ShowCafeProductsModule;
            
            // POS, grid sale and cafe invoices all follow the single POS flag. The product master
            // also needs the products flag, so that flag alone shows nothing, and the Cafe
            // expander collapses as well.
            BtnNavCafePOS.Visibility = hasCafeAccess ? Visibility.Visible : Visibility.Collapsed;
            // The null checks let the method run even when these optional controls are absent from
            // the layout.
            if (BtnNavGridSale != null) BtnNavGridSale.Visibility = hasCafeAccess ? Visibility.Visible : Visibility.Collapsed;
            if (BtnNavCafeInvoices != null) BtnNavCafeInvoices.Visibility = hasCafeAccess ? Visibility.Visible : Visibility.Collapsed;
            
            // Product master is managed under Cafe/Items
            BtnNavCafeProductMaster.Visibility = (hasCafeAccess && hasProductsAccess) ? Visibility.Visible : Visibility.Collapsed;

            // Accounts & Finance sub-modules
            if (BtnNavAllInvoices != null) BtnNavAllInvoices.Visibility = vis.ShowInvoicesModule ? Visibility.Visible : Visibility.Collapsed;
            BtnNavAccountGroups.Visibility = vis.ShowAccountGroupsModule ? Visibility.Visible : Visibility.Collapsed;
            BtnNavAccounts.Visibility = vis.ShowAccountsMasterModule ? Visibility.Visible : Visibility.Collapsed;
            BtnNavJournalVoucher.Visibility = vis.ShowJournalVoucherModule ? Visibility.Visible : Visibility.Collapsed;
            BtnNavLedger.Visibility = vis.ShowLedgerModule ? Visibility.Visible : Visibility.Collapsed;
            BtnNavReports.Visibility = vis.ShowReportsModule ? Visibility.Visible : Visibility.Collapsed;
            BtnNavWhatsapp.Visibility = vis.ShowWhatsappModule ? Visibility.Visible : Visibility.Collapsed;

            // Payments & Users
            BtnNavPayments.Visibility = vis.ShowPaymentsModule ? Visibility.Visible : Visibility.Collapsed;
            BtnNavUsers.Visibility = vis.ShowUsersModule ? Visibility.Visible : Visibility.Collapsed;

            // Consolidate / Collapse Group Expanders based on if ANY child in the group is visible
            bool hasCafeGroup = hasCafeAccess;
            
            // The invoice flag counts toward the Accounts group because the all-invoices button
            // sits inside it.
            bool hasAccountsGroup = vis.ShowAccountGroupsModule || vis.ShowAccountsMasterModule || 
                                   vis.ShowJournalVoucherModule || vis.ShowLedgerModule || 
                                   vis.ShowReportsModule || vis.ShowInvoicesModule;
            
            bool hasWhatsappGroup = vis.ShowWhatsappModule;
            // This check repeats the Developer role test with an exact match, even though the
            // Developer visibility set already enables Users and Payments.
            bool hasAdminGroup = vis.ShowUsersModule || vis.ShowPaymentsModule || currentRole == "Developer";

            // An expander is collapsed when none of its children are visible, so an empty group
            // header never appears. Hotel access also counts guest history.
            if (ExpanderHotel != null) ExpanderHotel.Visibility = hasHotelAccess ? Visibility.Visible : Visibility.Collapsed;
            if (ExpanderCafe != null) ExpanderCafe.Visibility = hasCafeGroup ? Visibility.Visible : Visibility.Collapsed;
            if (ExpanderAccounts != null) ExpanderAccounts.Visibility = hasAccountsGroup ? Visibility.Visible : Visibility.Collapsed;
            if (ExpanderWhatsapp != null) ExpanderWhatsapp.Visibility = hasWhatsappGroup ? Visibility.Visible : Visibility.Collapsed;
            if (ExpanderAdmin != null) ExpanderAdmin.Visibility = hasAdminGroup ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// On success it shows the custom logo, hides the default one, uses the image as the window
        /// icon and returns early. An empty path, a missing file or a load error all fall through
        /// to the default logo with no custom icon.
        /// </summary>
        public void ApplyBranding()
        {
            var settings = SettingsManager.Load();
            TxtSoftwareName.Text = settings.SoftwareName;
            this.Title = $"{settings.SoftwareName} - Premium Rooms & Accounts";
            
            if (!string.IsNullOrEmpty(settings.LogoPath))
            {
                string absolutePath = FileHelper.GetAbsolutePath(settings.LogoPath);
                if (System.IO.File.Exists(absolutePath))
                {
                    try
                    {
                        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad decodes the whole file during EndInit. As a result, load errors
                        // surface inside the try, and the file is not kept open after loading.
                        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(absolutePath, UriKind.Absolute);
                        bitmap.EndInit();
                        
                        ImgCustomLogo.Source = bitmap;
                        ImgCustomLogo.Visibility = Visibility.Visible;
                        BdrDefaultLogo.Visibility = Visibility.Collapsed;
                        
                        // Set custom window icon for title bar & taskbar
                        this.Icon = bitmap;
                        return;
                    }
                    catch { /* fallback */ }
                }
            }
            
            ImgCustomLogo.Visibility = Visibility.Collapsed;
            BdrDefaultLogo.Visibility = Visibility.Visible;
            this.Icon = null; // Default WPF executable icon fallback
        }

        /// <summary>
        /// The page key comes from the Tag, and the breadcrumb title comes from the button's
        /// content.
        /// </summary>
        private void Nav_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string page)
            {
                Navigate(page);
                
                // Sync breadcrumb title with loaded page
                string text = btn.Content?.ToString() ?? page;
                // The content is split into at most two parts at the first run of three or two
                // spaces; the three-space separator is listed first, so it wins where both match.
                // For example, "🏨   Rooms" becomes "Rooms", while content with no double space is
                // used whole after trimming.
                var parts = text.Split(new[] { "   ", "  " }, 2, StringSplitOptions.None);
                TxtPageTitle.Text = parts.Length == 2 ? parts[1].Trim() : text.Trim();
            }
        }

        /// <summary>
        /// Every listed button is compared to the tag case-insensitively and set active or
        /// inactive, so at most the buttons carrying that tag stay highlighted. An unknown tag
        /// clears all highlights. Null buttons are skipped.
        /// </summary>
        private void HighlightActiveNav(string tag)
        {
            var buttons = new[]
            {
                BtnNavDashboard, BtnNavRooms, BtnNavBookings, BtnNavCheckInOut, BtnNavPartyHall,
                BtnNavHallAvailability, BtnNavInvoices, BtnNavPayments, BtnNavCafeProductMaster,
                BtnNavCafePOS, BtnNavGridSale, BtnNavCafeInvoices, BtnNavAccountGroups,
                BtnNavAccounts, BtnNavJournalVoucher, BtnNavLedger, BtnNavReports,
                BtnNavWhatsapp, BtnNavAllInvoices, BtnNavGuestHistory, BtnDeveloperPanel, BtnNavUsers
            };

            foreach (var btn in buttons)
            {
                if (btn == null) continue;
                bool isActive = string.Equals(btn.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase);
                NavHelper.SetIsActive(btn, isActive);
            }
        }

        /// <summary>
        /// Keys compare case-insensitively. The switch in Navigate matches exact case, though, so a
        /// page is created only when its key is first requested with its exact spelling.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Page> _pageCache = new(StringComparer.OrdinalIgnoreCase);

        private void Navigate(string page)
        {
            // Update dynamic navigation indicator visual cue
            HighlightActiveNav(page);

            // Cached page navigation: each page is created once and reused
            if (!_pageCache.TryGetValue(page, out var cachedPage) || cachedPage == null)
            {
                // An unknown key yields null. Nothing is cached and the frame keeps its current
                // page, but the highlight has already changed.
                cachedPage = page switch
                {
                    "Dashboard" => new DashboardPage(),
                    "Rooms" => new RoomListPage(),
                    "Bookings" => new BookingListPage(),
                    "CheckInOut" => new CheckInOutPage(),
                    "PartyHall" => new PartyHallPage(),
                    "HallAvailability" => new HallAvailabilityPage(),
                    "Invoices" => new InvoiceListPage("All"),
                    "HotelInvoices" => new InvoiceListPage("Hotel"),
                    "CafeInvoices" => new InvoiceListPage("Cafe"),
                    "Payments" => new PaymentsPage(),
                    "CafeProductMaster" => new CafeProductMasterPage(),
                    "CafePOS" => new CafePOSPage(),
                    "GridSale" => new GridSalePage(),
                    "AccountGroups" => new AccountGroupPage(),
                    "Accounts" => new AccountMasterPage(),
                    "JournalVoucher" => new JournalVoucherPage(),
                    "Ledger" => new LedgerPage(),
                    "Reports" => new ReportsPage(),
                    "Whatsapp" => new WhatsappPage(),
                    "GuestHistory" => new GuestHistoryPage(),
                    "DeveloperPanel" => new Rooms.Views.Developer.DeveloperPanelPage(),
                    "Users" => new UserManagementPage(),
                    _ => null
                };
                
                if (cachedPage != null)
                {
                    // Pages live for the window's lifetime. Revisiting a page reuses the same
                    // instance, so its state carries over between visits.
                    _pageCache[page] = cachedPage;
                }
            }

            if (cachedPage != null)
            {
                MainFrame.Navigate(cachedPage);
            }
        }

        /// <summary>
        /// Asks for confirmation first, then follows the same stop-timer, logout and swap-to-login
        /// sequence as license expiry.
        /// </summary>
        private void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to logout?", "Logout", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _licenseCheckTimer?.Stop();
                SessionManager.Logout();
                var loginWindow = new Rooms.Views.Login.LoginWindow();
                Application.Current.MainWindow = loginWindow;
                loginWindow.Show();
                this.Close();
            }
        }

        /// <summary>
        /// Returns without prompting when no user is signed in or when the backup prompt is turned
        /// off. Cancel keeps the window open. No closes without a backup. Yes tries the backup, and
        /// the window closes whether or not it succeeds.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (SessionManager.CurrentUser == null) return;

            var settings = SettingsManager.Load();
            if (!settings.PromptBackupOnClose) return;

            var result = MessageBox.Show("Do you want to create a database backup before closing?", 
                "Create Backup", 
                MessageBoxButton.YesNoCancel, 
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    string dbName = DatabaseConnectionHelper.GetCurrentDatabaseName();
                    // The timestamp has second precision, and it is shared by the primary and
                    // fallback file names.
                    string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    string backupFolder = settings.DefaultBackupPath;
                    
                    // An empty setting falls back to a RoomsBooking_Backups folder under the
                    // user's Documents folder.
                    if (string.IsNullOrEmpty(backupFolder))
                    {
                        backupFolder = System.IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), 
                            "RoomsBooking_Backups");
                    }

                    // Attempt to create sub-folder inside custom folder
                    System.IO.Directory.CreateDirectory(backupFolder);
                    // The file name takes the form "<dbName>_Backup_yyyyMMdd_HHmmss.bak" inside
                    // the chosen folder.
                    string backupFile = System.IO.Path.Combine(backupFolder, $"{dbName}_Backup_{timestamp}.bak");

                    // SQL Server writes the backup itself, so the path is resolved on the database
                    // server and must be writable by its service account. That is why a second
                    // attempt at a fixed folder exists.
                    using (var context = new Data.AppDbContext())
                    {
                        // Execute native mssql backup SQL command
                        string sql = "BACKUP DATABASE {0} TO DISK = {1} WITH FORMAT, INIT;";
                        try
                        {
                            // ExecuteSqlRaw turns the {0} and {1} placeholders into command
                            // parameters carrying the database name and the target file. WITH
                            // FORMAT, INIT overwrites any existing backup set in that file.
                            context.Database.ExecuteSqlRaw(sql, dbName, backupFile);
                            MessageBox.Show($"Database backup created successfully at:\n{backupFile}", "Backup Success", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        catch (Exception)
                        {
                            // RETRY: Fallback to local C:\RoomsBooking_Backups folder if path is denied by SQL Server!
                            string fallbackFolder = @"C:\RoomsBooking_Backups";
                            // If this second attempt also throws, the exception reaches the outer
                            // catch. The user sees the error dialog and the window still closes.
                            System.IO.Directory.CreateDirectory(fallbackFolder);
                            string fallbackFile = System.IO.Path.Combine(fallbackFolder, $"{dbName}_Backup_{timestamp}.bak");
                            
                            context.Database.ExecuteSqlRaw(sql, dbName, fallbackFile);
                            
                            MessageBox.Show($"Access denied to custom path. Backup saved to fallback folder:\n\n{fallbackFile}", 
                                "Backup Success (Fallback)", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This handler also catches failures from resolving the database name or
                    // creating the first backup folder. After reporting the error, it lets the
                    // close go ahead.
                    MessageBox.Show($"Failed to create database backup: {ex.Message}\n\nPlease check SQL Server permissions.", "Backup Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
