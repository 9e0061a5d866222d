/*
 * Drives a WPF page that shows seven accounting reports for a date range taken from two date
 * pickers. On first load the range is set to the first of the current month through today, and a
 * refresh runs. Filter changes and the refresh button run it again. Each refresh cancels the token
 * of the previous one, computes every report on a background task through the accounting service,
 * then binds lists and writes formatted totals back on the UI thread. The export button builds a
 * PDF for the same range through the report service and opens it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Rooms.Services;

namespace Rooms.Views.Reports
{
    /// <summary>
    /// Financial Reporting & Statements Dashboard.
    /// Runs the Daily, Range-based, and Statement report calculations asynchronously.
    /// </summary>
    public partial class ReportsPage : Page
    {
        /// <summary>
        /// Both services are created once per page and are shared by the background task in
        /// RefreshReports and the export handler.
        /// </summary>
        private readonly AccountingService _service = new AccountingService();
        private readonly ReportService _reportService = new ReportService();
        /// <summary>
        /// Stays false until the default dates are set, so that setting them does not start extra
        /// refreshes and a later Loaded event does not reset the user's range.
        /// </summary>
        private bool _loaded = false;
        /// <summary>
        /// Holds the source for the most recent refresh only; each new refresh cancels it and
        /// replaces it, which tells older runs to give up.
        /// </summary>
        private CancellationTokenSource? _cts;

        public ReportsPage()
        {
            InitializeComponent();
            this.Loaded += ReportsPage_Loaded;
        }

        private void ReportsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can be raised again when the page is shown again; only the first call sets
            // defaults.
            if (_loaded) return;
            
            // Default range: First of current month to today
            DpFrom.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            DpTo.SelectedDate = DateTime.Today;

            // Set after both dates are assigned, so any Filter_Changed raised by those assignments
            // is ignored and exactly one refresh runs here.
            _loaded = true;
            RefreshReports();
        }

        private void Filter_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loaded) RefreshReports();
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshReports();
        }

        private async void RefreshReports()
        {
            // With either date cleared nothing is queried, and the previously shown figures stay
            // on screen.
            if (!DpFrom.SelectedDate.HasValue || !DpTo.SelectedDate.HasValue) return;

            DateTime from = DpFrom.SelectedDate!.Value.Date;
            // Widens the end date to its last second, e.g. picking 15 March gives 15 March
            // 23:59:59, so entries made during that day fall inside the range.
            DateTime to = DpTo.SelectedDate!.Value.Date.AddDays(1).AddSeconds(-1);

            // Cancel any pending previous query so rapid filter changes never race each other
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            // The token is captured locally so this run keeps checking its own source even after a
            // later refresh replaces _cts.
            var token = _cts.Token;

            try
            {
                // Offload all DB reconciliation math flows to background thread
                var results = await Task.Run(() =>
                {
                    // A tuple of nulls marks a cancelled run; the checks between queries stop the
                    // remaining database work as soon as a newer refresh cancels this one.
                    if (token.IsCancellationRequested) return (null!, null!, null!, null!, null!, null!, null!);

                    var cashFlows = _service.GetCashOrBankFlow("Cash", from, to);
                    if (token.IsCancellationRequested) return (null!, null!, null!, null!, null!, null!, null!);

                    var bankFlows = _service.GetCashOrBankFlow("Bank Account", from, to);
                    if (token.IsCancellationRequested) return (null!, null!, null!, null!, null!, null!, null!);

                    // The trial balance and balance sheet take only the end of the range, while
                    // the other reports use both bounds.
                    var trialBalance = _service.GetTrialBalance(to);
                    if (token.IsCancellationRequested) return (null!, null!, null!, null!, null!, null!, null!);

                    var pandl = _service.GetProfitAndLoss(from, to);
                    if (token.IsCancellationRequested) return (null!, null!, null!, null!, null!, null!, null!);

                    var bs = _service.GetBalanceSheet(to);
                    if (token.IsCancellationRequested) return (null!, null!, null!, null!, null!, null!, null!);

                    var rp = _service.GetReceiptsPayments(from, to);
                    if (token.IsCancellationRequested) return (null!, null!, null!, null!, null!, null!, null!);

                    var daily = _service.GetDailySummary(from, to);

                    return (cashFlows, bankFlows, trialBalance, pandl, bs, rp, daily);
                }, token);

                // Discard result silently if a newer query was issued in the meantime
                if (results.cashFlows == null || token.IsCancellationRequested) return;

                // Everything from here runs back on the UI thread after the await, so controls can
                // be updated directly.
                var (cashFlows, bankFlows, trialBalance, pandl, bs, rp, daily) = results;

                // 1. Populate Cash Flow
                DgCashFlow.ItemsSource = cashFlows;
                // Totals are summed over all rows returned for the period.
                decimal cashIn = cashFlows.Sum(x => x.Inward);
                decimal cashOut = cashFlows.Sum(x => x.Outward);
                // The closing balance is read from the last row's running Balance, e.g. rows
                // ending 500, 750, 620 give 620; an empty list gives 0.
                decimal cashBal = cashFlows.LastOrDefault()?.Balance ?? 0;
                TxtCashFlowSummary.Text = $"Total Inward (Receipts): ₹{cashIn:N2}  |  Total Outward (Payments): ₹{cashOut:N2}  |  Closing Cash Balance: ₹{cashBal:N2}";

                // 2. Populate Bank Flow
                DgBankFlow.ItemsSource = bankFlows;
                decimal bankIn = bankFlows.Sum(x => x.Inward);
                decimal bankOut = bankFlows.Sum(x => x.Outward);
                decimal bankBal = bankFlows.LastOrDefault()?.Balance ?? 0;
                TxtBankFlowSummary.Text = $"Total Inward (Deposits): ₹{bankIn:N2}  |  Total Outward (Withdrawals): ₹{bankOut:N2}  |  Closing Bank Balance: ₹{bankBal:N2}";

                // 3. Populate Trial Balance
                DgTrialBalance.ItemsSource = trialBalance;
                // Debit and credit totals are shown side by side so the user can see whether they
                // agree.
                decimal tbTotalDr = trialBalance.Sum(x => x.DrAmount);
                decimal tbTotalCr = trialBalance.Sum(x => x.CrAmount);
                TxtTrialBalanceTotalDr.Text = $"₹{tbTotalDr:N2}";
                TxtTrialBalanceTotalCr.Text = $"₹{tbTotalCr:N2}";

                // 4. Populate Profit & Loss
                LvIncome.ItemsSource = pandl.IncomeItems;
                LvExpense.ItemsSource = pandl.ExpenseItems;
                TxtTotalIncome.Text = $"₹{pandl.TotalIncome:N2}";
                TxtTotalExpenses.Text = $"₹{pandl.TotalExpenses:N2}";
                
                // Only the magnitude is printed; the sign is shown by the label and colours, e.g.
                // NetProfit of -1200 shows ₹1,200.00 under "NET LOSS:". Zero counts as a profit.
                TxtNetProfit.Text = $"₹{Math.Abs(pandl.NetProfit):N2}";
                if (pandl.NetProfit >= 0)
                {
                    TxtNetProfitLabel.Text = "NET PROFIT (GAIN):";
                    NetProfitBorder.Background = new SolidColorBrush(Color.FromRgb(234, 250, 241)); // Soft green
                    TxtNetProfit.Foreground = new SolidColorBrush(Color.FromRgb(39, 174, 96)); // Dark Green
                }
                else
                {
                    TxtNetProfitLabel.Text = "NET LOSS:";
                    NetProfitBorder.Background = new SolidColorBrush(Color.FromRgb(253, 242, 240)); // Soft red
                    TxtNetProfit.Foreground = new SolidColorBrush(Color.FromRgb(231, 76, 60)); // Red
                }

                // 5. Populate Balance Sheet
                LvAssets.ItemsSource = bs.AssetItems;
                LvLiabilities.ItemsSource = bs.LiabilityItems;
                TxtTotalAssets.Text = $"₹{bs.TotalAssets:N2}";
                TxtTotalLiabilities.Text = $"₹{bs.TotalLiabilities:N2}";
                // The balance sheet carries its own NetProfit figure, shown as retained profit
                // next to the liabilities.
                TxtRetainedProfit.Text = $"₹{bs.NetProfit:N2}";
                TxtTotalEquityLiab.Text = $"₹{bs.TotalEquityLiabilities:N2}";

                // 6. Populate Receipts & Payments Account
                TxtOpeningCashBank.Text = $"₹{rp.OpeningCashBank:N2}";
                LvReceipts.ItemsSource = rp.Receipts;
                LvPayments.ItemsSource = rp.Payments;
                TxtTotalReceipts.Text = $"₹{rp.TotalReceipts:N2}";
                TxtTotalPayments.Text = $"₹{rp.TotalPayments:N2}";
                TxtClosingCashBank.Text = $"₹{rp.ClosingCashBank:N2}";

                // 7. Populate Daily Summary
                DgDailySummary.ItemsSource = daily.Items;
                TxtDailyIncome.Text = $"₹{daily.TotalIncome:N2}";
                TxtDailyExpenses.Text = $"₹{daily.TotalExpenses:N2}";
                TxtDailyAssets.Text = $"₹{daily.TotalAssetPurchases:N2}";
                // Uses the same scheme as net profit: the absolute amount is printed, and the
                // branch below sets the surplus or deficit wording and colours, with zero treated
                // as a surplus.
                TxtDailyNet.Text = $"₹{Math.Abs(daily.NetCashBankChange):N2}";
                TxtDailyTransactionsCount.Text = $"Total Transactions: {daily.TotalTransactionsCount}";

                if (daily.NetCashBankChange >= 0)
                {
                    TxtDailyNetLabel.Text = "Net Change (Surplus)";
                    DailyNetBorder.Background = new SolidColorBrush(Color.FromRgb(244, 250, 246));
                    TxtDailyNet.Foreground = new SolidColorBrush(Color.FromRgb(39, 174, 96));
                }
                else
                {
                    TxtDailyNetLabel.Text = "Net Change (Deficit)";
                    DailyNetBorder.Background = new SolidColorBrush(Color.FromRgb(253, 242, 240));
                    TxtDailyNet.Foreground = new SolidColorBrush(Color.FromRgb(231, 76, 60));
                }
            }
            catch (Exception ex)
            {
                // Any exception from the queries or from binding ends up here; the page keeps
                // whatever values it showed before.
                MessageBox.Show($"Reports could not be loaded: {ex.Message}", "Reports", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            // The export applies the same date rule as RefreshReports but queries on its own,
            // synchronously on the UI thread, and does not reuse the figures already on screen.
            if (!DpFrom.SelectedDate.HasValue || !DpTo.SelectedDate.HasValue) return;
            DateTime from = DpFrom.SelectedDate!.Value.Date;
            DateTime to = DpTo.SelectedDate!.Value.Date.AddDays(1).AddSeconds(-1);

            try
            {
                string path;
                // Selected index 6, the seventh tab, produces the daily summary PDF; every other
                // tab exports the combined financial statements.
                if (TcReports.SelectedIndex == 6)
                {
                    path = _reportService.GenerateDailySummaryPdf(from, to);
                }
                else
                {
                    path = _reportService.GenerateFinancialStatementsPdf(from, to);
                }
                // Opens the file at the path returned by whichever generator ran.
                _reportService.OpenPdf(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to generate PDF Report: " + ex.Message, "Report Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
