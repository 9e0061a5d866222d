/*
 * Shows one account's ledger over a date range and exports the same data as a PDF. The constructor
 * fills the account list and sets the range from the first of the current month to today. Both
 * buttons build the same bounds and call AccountingService.GetLedger, which returns the rows, the
 * closing balance and its side.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Rooms.Models;
using Rooms.Services;

namespace Rooms.Views.Accounts
{
    public partial class LedgerPage : Page
    {
        private readonly AccountingService _service = new();
        private readonly ReportService _reportService = new();

        public LedgerPage()
        {
            InitializeComponent();
            CmbAccount.ItemsSource = _service.GetAllAccounts();
            DpFrom.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            DpTo.SelectedDate = DateTime.Today;
        }

        private void BtnShow_Click(object sender, RoutedEventArgs e)
        {
            if (CmbAccount.SelectedItem is not Account acc)
            {
                MessageBox.Show("Select an account.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // If the From picker is cleared, the start falls back to 1 January of the current
            // year, not to the month start set by the constructor.
            var from = (DpFrom.SelectedDate ?? new DateTime(DateTime.Today.Year, 1, 1)).Date;
            // The end is pushed to the last second of the chosen day, so 15 March becomes 15 March
            // 23:59:59 and entries time-stamped that day are included.
            var to = (DpTo.SelectedDate ?? DateTime.Today).Date.AddDays(1).AddSeconds(-1);

            var (list, closing, side) = _service.GetLedger(acc.Id, from, to);

            DgLedger.ItemsSource = list;
            TxtClosing.Text = $"Closing Balance: ₹{closing:N2} {side}";
        }

        private void BtnPdf_Click(object sender, RoutedEventArgs e)
        {
            // Unlike Show, an unselected account gives no message; the click simply does nothing.
            if (CmbAccount.SelectedItem is not Account acc) return;

            var from = (DpFrom.SelectedDate ?? new DateTime(DateTime.Today.Year, 1, 1)).Date;
            var to = (DpTo.SelectedDate ?? DateTime.Today).Date.AddDays(1).AddSeconds(-1);

            // The ledger is fetched again rather than read from the grid, so the PDF follows the
            // pickers as they are at click time.
            var (list, closing, side) = _service.GetLedger(acc.Id, from, to);
            var fileName = _reportService.GenerateLedgerPdf(acc.Id, from, to, acc.AccountName, list, closing, side);
            _reportService.OpenPdf(fileName);
        }
    }
}
