/*
 * Shows a dashboard of hotel room, cafe and party hall figures for a chosen date range, plus
 * income, expenses and revenue shares. The constructor sets both date pickers to today, shows or
 * hides widgets from saved settings, loads the figures once and starts a 25-second refresh timer.
 * LoadActiveDashboardData is the one load path used by the constructor, the timer, date changes
 * and all buttons. It reads from BookingService, AccountingService and a fresh AppDbContext and
 * writes into named controls. The _isInitialized flag makes loads return early while both pickers
 * are being set, so only one load runs after they are set.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Rooms.Data;
using Rooms.Services;
using Rooms.Helpers;

namespace Rooms.Views.Dashboard
{
    public partial class DashboardPage : Page
    {
        private readonly BookingService _bookingService = new BookingService();
        private readonly AccountingService _accountingService = new AccountingService();
        /// <summary>
        /// Checked first in LoadActiveDashboardData. While it is false, any load request (such as
        /// from picker change events) returns at once. The constructor and the preset buttons clear
        /// it while they set the pickers.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Created in SetupAutoRefreshTimer and stopped when the page unloads.
        /// </summary>
        private DispatcherTimer _autoRefreshTimer;

        /// <summary>
        /// Replaced by SettingsManager.Load in the constructor and again on every
        /// ApplyDashboardWidgetVisibility call.
        /// </summary>
        private AppSettings _settings = new AppSettings();

        public DashboardPage()
        {
            InitializeComponent();
            // Pickers are set before _isInitialized becomes true, so their change events do not
            // load. A single explicit load follows after visibility is applied.
            _settings = SettingsManager.Load();

            // Initialize with Today
            DpFromDate.SelectedDate = DateTime.Today;
            DpToDate.SelectedDate = DateTime.Today;

            _isInitialized = true;
            ApplyDashboardWidgetVisibility();
            LoadActiveDashboardData();
            SetupAutoRefreshTimer();
        }

        /// <summary>
        /// Settings are read again on each call, so values saved in the settings window take effect
        /// without rebuilding the page. Each section container is visible when any one of its cards
        /// is enabled, and collapsed otherwise, so a section with no cards takes no space.
        /// </summary>
        private void ApplyDashboardWidgetVisibility()
        {
            _settings = SettingsManager.Load(); // Reload saved configuration live
            // If the loaded settings carry no widget block, a default one is created and attached
            // to _settings in memory; it is not saved here.
            var widgets = _settings.DashboardWidgets ?? (_settings.DashboardWidgets = new DashboardWidgetSettings());

            // 1. Financial Overview Section
            if (SecFinancialCards != null)
                SecFinancialCards.Visibility = (widgets.ShowFinancialOverview || widgets.ShowCashBankBalance) ? Visibility.Visible : Visibility.Collapsed;
            if (CardTotalIncome != null)
                CardTotalIncome.Visibility = widgets.ShowFinancialOverview ? Visibility.Visible : Visibility.Collapsed;
            if (CardTotalExpenses != null)
                CardTotalExpenses.Visibility = widgets.ShowFinancialOverview ? Visibility.Visible : Visibility.Collapsed;
            if (CardNetProfit != null)
                CardNetProfit.Visibility = widgets.ShowFinancialOverview ? Visibility.Visible : Visibility.Collapsed;
            if (CardCashBalance != null)
                CardCashBalance.Visibility = widgets.ShowCashBankBalance ? Visibility.Visible : Visibility.Collapsed;
            if (CardBankBalance != null)
                CardBankBalance.Visibility = widgets.ShowCashBankBalance ? Visibility.Visible : Visibility.Collapsed;

            // 2. Department Operations Section
            if (SecOperationsCards != null)
                SecOperationsCards.Visibility = (widgets.ShowHotelBookings || widgets.ShowCafeSales || widgets.ShowPartyHall) ? Visibility.Visible : Visibility.Collapsed;
            if (CardHotelBookings != null)
                CardHotelBookings.Visibility = widgets.ShowHotelBookings ? Visibility.Visible : Visibility.Collapsed;
            if (CardCafeSales != null)
                CardCafeSales.Visibility = widgets.ShowCafeSales ? Visibility.Visible : Visibility.Collapsed;
            if (CardPartyHall != null)
                CardPartyHall.Visibility = widgets.ShowPartyHall ? Visibility.Visible : Visibility.Collapsed;

            // 3. Analytics Charts Section
            if (SecAnalyticsCharts != null)
                SecAnalyticsCharts.Visibility = (widgets.ShowCollectionChart || widgets.ShowRevenueSplit) ? Visibility.Visible : Visibility.Collapsed;
            if (CardCollectionChart != null)
                CardCollectionChart.Visibility = widgets.ShowCollectionChart ? Visibility.Visible : Visibility.Collapsed;
            if (CardRevenueSplit != null)
                CardRevenueSplit.Visibility = widgets.ShowRevenueSplit ? Visibility.Visible : Visibility.Collapsed;

            // 4. Live Operational Tables Section
            if (SecLiveTables != null)
                SecLiveTables.Visibility = (widgets.ShowActiveBookingsGrid || widgets.ShowRecentTransactionsGrid) ? Visibility.Visible : Visibility.Collapsed;
            if (CardActiveBookingsGrid != null)
                CardActiveBookingsGrid.Visibility = widgets.ShowActiveBookingsGrid ? Visibility.Visible : Visibility.Collapsed;
            if (CardRecentTransactionsGrid != null)
                CardRecentTransactionsGrid.Visibility = widgets.ShowRecentTransactionsGrid ? Visibility.Visible : Visibility.Collapsed;

            // Dashboard Settings Access Control: Visible ONLY for Developer users
            if (BtnDashboardSettings != null)
            {
                var currentRole = SessionManager.CurrentUser?.Role;
                // The role is compared to "Developer" ignoring case. With no current user the role
                // is null, which never matches, so the button stays collapsed.
                bool isDeveloper = string.Equals(currentRole, "Developer", StringComparison.OrdinalIgnoreCase);
                BtnDashboardSettings.Visibility = isDeveloper ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void SetupAutoRefreshTimer()
        {
            // A DispatcherTimer ticks on the UI thread, so LoadActiveDashboardData can write to
            // controls directly. It reloads with whatever dates the pickers hold at each tick.
            _autoRefreshTimer = new DispatcherTimer();
            _autoRefreshTimer.Interval = TimeSpan.FromSeconds(25);
            _autoRefreshTimer.Tick += (s, e) => LoadActiveDashboardData();
            _autoRefreshTimer.Start();

            // Stops the ticks once the page is unloaded.
            this.Unloaded += (s, e) => _autoRefreshTimer?.Stop();
        }

        private void BtnDashboardSettings_Click(object sender, RoutedEventArgs e)
        {
            // Enforce Developer Only validation on button click
            var currentRole = SessionManager.CurrentUser?.Role;
            // The role is checked again at click time, not only through the button's visibility.
            bool isDeveloper = string.Equals(currentRole, "Developer", StringComparison.OrdinalIgnoreCase);

            if (!isDeveloper)
            {
                MessageBox.Show("Dashboard Settings configuration is restricted to Developer users only.",
                    "Access Denied", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var settingsWindow = new DashboardSettingsWindow
            {
                Owner = Window.GetWindow(this)
            };

            // ShowDialog returns true only when the dialog sets DialogResult to true. Only then
            // are widgets re-shown and data reloaded; on cancel the page is left as is.
            if (settingsWindow.ShowDialog() == true)
            {
                ApplyDashboardWidgetVisibility();
                LoadActiveDashboardData();
            }
        }

        /// <summary>
        /// Normalises the date range, sets the period labels, then fills five groups of widgets in
        /// order: hotel, cafe, hall, financial totals, then charts. Later groups reuse totals from
        /// earlier ones. Any exception stops the remaining steps and is discarded, so controls not
        /// yet reached keep their earlier values.
        /// </summary>
        private void LoadActiveDashboardData()
        {
            if (!_isInitialized) return;

            // An empty picker counts as today.
            DateTime fromDate = DpFromDate.SelectedDate ?? DateTime.Today;
            DateTime toDate = DpToDate.SelectedDate ?? DateTime.Today;

            // A reversed range is swapped; for example, from 10 Mar to 5 Mar becomes 5 Mar to 10
            // Mar.
            if (fromDate > toDate)
            {
                var temp = fromDate;
                fromDate = toDate;
                toDate = temp;
            }

            // Update Period text label on dashboard dynamically
            if (fromDate.Date == toDate.Date)
            {
                bool isToday = fromDate.Date == DateTime.Today;
                TxtPeriodLabel.Text = $"Revenue, Financials & Operational Stats for {fromDate:dd-MMM-yyyy}" + (isToday ? " (Today)" : "");
                if (TxtChartSubTitle != null)
                    TxtChartSubTitle.Text = isToday ? $"Today ({fromDate:dd-MMM})" : $"{fromDate:dd-MMM-yyyy}";
            }
            else
            {
                TxtPeriodLabel.Text = $"Revenue, Financials & Operational Stats from {fromDate:dd-MMM-yyyy} to {toDate:dd-MMM-yyyy}";
                if (TxtChartSubTitle != null)
                    TxtChartSubTitle.Text = $"{fromDate:dd-MMM} to {toDate:dd-MMM}";
            }

            try
            {
                using var context = new AppDbContext();
                // EnsureCreated creates the database and its schema if the database does not exist
                // yet.
                context.Database.EnsureCreated();

                // ============================================
                // 1. OCCUPANCY & HOTEL METRICS
                // ============================================
                var roomStats = _bookingService.GetRoomStats();
                // Room totals come from GetRoomStats, which takes no dates, so occupancy reflects
                // the rooms as they are now rather than the chosen range.
                int totalRooms = roomStats.total;
                int occupiedRooms = roomStats.occupied;

                var dbStats = _bookingService.GetDashboardStats(fromDate, toDate);

                // With 7 of 20 rooms occupied this is 35. When there are zero rooms it is 0
                // instead of a division by zero.
                double occPercent = totalRooms > 0 ? ((double)occupiedRooms / totalRooms) * 100 : 0;

                if (TxtHotelRevenue != null)
                    TxtHotelRevenue.Text = $"₹{dbStats.TotalRevenue:N2}";
                if (TxtHotelSubText != null)
                    TxtHotelSubText.Text = $"{occupiedRooms} / {totalRooms} Occupied Rooms ({occPercent:F0}% Occupancy)";
                if (TxtCheckInOutSummary != null)
                    TxtCheckInOutSummary.Text = $"📥 Today Check-Ins: {dbStats.CheckIns} | 📤 Check-Outs: {dbStats.CheckOuts}";

                if (DgActiveBookings != null)
                    DgActiveBookings.ItemsSource = _bookingService.GetActiveBookings();

                // ============================================
                // 2. CAFE & POS SALES METRICS (Filtered by selected dates)
                // ============================================
                var cafeInvoices = context.Invoices.AsNoTracking()
                    .Where(i => i.InvoiceDate >= fromDate.Date && i.InvoiceDate <= toDate.Date.AddDays(1).AddTicks(-1) &&
                               (i.IsCafe || (i.Notes != null && i.Notes.Contains("Cafe")) || i.InvoiceNo.StartsWith("POS") || i.InvoiceNo.StartsWith("CAF")))
                    .OrderByDescending(i => i.Id)
                    .ToList();

                decimal totalCafeSales = cafeInvoices.Sum(i => i.NetAmount);
                int cafeSalesCount = cafeInvoices.Count;
                // With no cafe invoices the average is 0 rather than a division by zero.
                decimal avgCafeBill = cafeSalesCount > 0 ? totalCafeSales / cafeSalesCount : 0;

                // Counts available products with 5 or fewer in stock; unavailable products are
                // ignored however low their stock.
                int lowStockCount = context.CafeProducts.AsNoTracking().Count(p => p.IsAvailable && p.StockQuantity <= 5);

                if (TxtCafeTotalSales != null)
                    TxtCafeTotalSales.Text = $"₹{totalCafeSales:N2}";
                if (TxtCafeOrdersCount != null)
                    TxtCafeOrdersCount.Text = $"{cafeSalesCount} POS Sales Bills | Avg: ₹{avgCafeBill:N2}";
                if (TxtCafeLowStock != null)
                    TxtCafeLowStock.Text = $"⚠\uFE0F {lowStockCount} Menu Items Low in Stock";

                if (DgRecentTransactions != null)
                    DgRecentTransactions.ItemsSource = cafeInvoices;

                // ============================================
                // 3. PARTY HALL & EVENTS METRICS (Selected dates)
                // ============================================
                var hallBookings = context.PartyHallBookings.AsNoTracking()
                    .Where(ph => ph.EventDate >= fromDate.Date && ph.EventDate <= toDate.Date.AddDays(1).AddTicks(-1))
                    .ToList();

                int hallBookingsCount = hallBookings.Count;
                // Missing decoration or catering charges count as 0; for example, 20000 hall +
                // null decoration + 15000 catering gives 35000.
                decimal totalHallRevenue = hallBookings.Sum(ph => ph.HallCharges + (ph.DecorationCharges ?? 0) + (ph.CateringCharges ?? 0));

                if (TxtPartyHallRev != null)
                    TxtPartyHallRev.Text = $"₹{totalHallRevenue:N2}";
                if (TxtPartyHallSub != null)
                    TxtPartyHallSub.Text = $"{hallBookingsCount} Banquet Event Bookings";

                // ============================================
                // 4. FINANCIAL OVERVIEW & CASH / BANK METRICS
                // ============================================
                decimal totalIncome = dbStats.TotalRevenue + totalCafeSales + totalHallRevenue;
                // Income is the sum of the three department totals computed above. Expenses come
                // from the profit and loss report over the same whole-day range, and net is income
                // minus those expenses.
                var pl = _accountingService.GetProfitAndLoss(fromDate.Date, toDate.Date.AddDays(1).AddTicks(-1));
                decimal totalExpenses = pl.TotalExpenses;
                decimal netProfitLoss = totalIncome - totalExpenses;

                if (TxtTotalIncome != null)
                    TxtTotalIncome.Text = $"₹{totalIncome:N2}";
                if (TxtTotalIncomeSub != null)
                    TxtTotalIncomeSub.Text = "Rooms + Cafe + Hall Invoices";

                if (TxtTotalExpenses != null)
                    TxtTotalExpenses.Text = $"₹{totalExpenses:N2}";
                if (TxtTotalExpensesSub != null)
                    TxtTotalExpensesSub.Text = "Operational Expenses";

                if (TxtNetProfit != null)
                {
                    TxtNetProfit.Text = $"₹{netProfitLoss:N2}";
                    // Zero or a positive result shows green, and a loss shows red.
                    TxtNetProfit.Foreground = netProfitLoss >= 0 ? (Brush)new BrushConverter().ConvertFromString("#34D399") : (Brush)new BrushConverter().ConvertFromString("#F87171");
                }

                // Cash / Bank figures from the dashboard stats
                decimal cashBalance = dbStats.CashRevenue;
                // Both values are the cash and bank revenue figures from the period's dashboard
                // stats.
                decimal bankBalance = dbStats.BankRevenue;

                if (TxtCashBalance != null)
                    TxtCashBalance.Text = $"₹{cashBalance:N2}";
                if (TxtBankBalance != null)
                    TxtBankBalance.Text = $"₹{bankBalance:N2}";

                // ============================================
                // 5. CHART DATA & METRICS
                // ============================================
                var analytics = _bookingService.GetAnalyticsData(fromDate, toDate);
                if (IcDailyCollectionChart != null)
                    IcDailyCollectionChart.ItemsSource = analytics.DailyBars;

                // When income is zero or negative the divisor becomes 1, which avoids dividing by
                // zero. For example, room 6000, cafe 3000 and hall 1000 give a total of 10000, so
                // the shares are 60, 30 and 10 percent.
                decimal totalRevenueSplit = totalIncome <= 0 ? 1 : totalIncome;
                double roomPct = (double)(dbStats.TotalRevenue / totalRevenueSplit) * 100;
                double cafePct = (double)(totalCafeSales / totalRevenueSplit) * 100;
                double hallPct = (double)(totalHallRevenue / totalRevenueSplit) * 100;

                if (TxtRoomRevShare != null)
                    TxtRoomRevShare.Text = $"₹{dbStats.TotalRevenue:N2} ({roomPct:F0}%)";
                if (PbRoomRevenue != null)
                    PbRoomRevenue.Value = roomPct;

                if (TxtCafeRevShare != null)
                    TxtCafeRevShare.Text = $"₹{totalCafeSales:N2} ({cafePct:F0}%)";
                if (PbCafeRevenue != null)
                    PbCafeRevenue.Value = cafePct;

                if (TxtHallRevShare != null)
                    TxtHallRevShare.Text = $"₹{totalHallRevenue:N2} ({hallPct:F0}%)";
                if (PbHallRevenue != null)
                    PbHallRevenue.Value = hallPct;

                if (TxtCashBankRatio != null)
                    TxtCashBankRatio.Text = analytics.CashBankRatioText;
            }
            catch (Exception)
            {
                // Handled silently
            }
        }

        private void Date_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reloads on every date change, but returns early while the constructor or a preset
            // button is setting both pickers.
            LoadActiveDashboardData();
        }

        private void BtnToday_Click(object sender, RoutedEventArgs e)
        {
            // The flag is cleared so the two picker assignments do not each start a load with one
            // date still old. A single load then runs with both dates set.
            _isInitialized = false;
            DpFromDate.SelectedDate = DateTime.Today;
            DpToDate.SelectedDate = DateTime.Today;
            _isInitialized = true;
            LoadActiveDashboardData();
        }

        private void BtnThisMonth_Click(object sender, RoutedEventArgs e)
        {
            _isInitialized = false;
            // Sets the range from the first of the current month through today.
            DpFromDate.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            DpToDate.SelectedDate = DateTime.Today;
            _isInitialized = true;
            LoadActiveDashboardData();
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same load path as the timer, with whatever dates the pickers currently
            // hold.
            LoadActiveDashboardData();
        }
    }
}
