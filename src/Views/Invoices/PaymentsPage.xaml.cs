/*
 * Lists payments filtered by date range and payment mode in a grid, shows their summed amount, and
 * reloads every 25 seconds. Each load first deletes duplicate payment rows from the database, then
 * queries, sorts newest first and binds the result. The constructor sets the default range before
 * the first load, and both the timer and the filter button reload through the same click handler.
 */
using Microsoft.EntityFrameworkCore;
using Rooms.Data;
using Rooms.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Rooms.Views.Invoices
{
    public partial class PaymentsPage : Page
    {
        private DispatcherTimer? _autoRefreshTimer;

        public PaymentsPage()
        {
            InitializeComponent();
            // Defaults to the current month so far, e.g. on the 17th of a month the range runs
            // from the 1st to the 17th.
            DpFrom.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            DpTo.SelectedDate = DateTime.Today;
            BtnFilter_Click(this, new RoutedEventArgs());
            SetupAutoRefreshTimer();
        }

        private void SetupAutoRefreshTimer()
        {
            _autoRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(25)
            };
            _autoRefreshTimer.Tick += (s, e) => BtnFilter_Click(this, new RoutedEventArgs());
            _autoRefreshTimer.Start();

            // Stopping on Unloaded ends the reloads once the page leaves the visual tree.
            this.Unloaded += (s, e) => _autoRefreshTimer?.Stop();
        }

        private void LoadData(DateTime? from = null, DateTime? to = null, string? mode = null)
        {
            using var db = new AppDbContext();

            // --- Auto cleanup: remove duplicate payments ---
            CleanupDuplicatePayments(db);

            var query = db.Payments.Include(p => p.Invoice).AsQueryable();

            // Comparing dates only makes both bounds inclusive of the whole day.
            if (from.HasValue)
                query = query.Where(p => p.PaymentDate.Date >= from.Value.Date);

            if (to.HasValue)
                query = query.Where(p => p.PaymentDate.Date <= to.Value.Date);

            // An empty selection or "All" applies no mode filter.
            if (!string.IsNullOrEmpty(mode) && mode != "All")
                query = query.Where(p => p.PaymentMode == mode);

            // Id breaks ties between payments with the same timestamp.
            var list = query.OrderByDescending(p => p.PaymentDate).ThenByDescending(p => p.Id).ToList();

            DgPayments.ItemsSource = list;
            TxtTotal.Text = $"Total Received: ₹{list.Sum(p => p.Amount):N2}";
        }

        private void CleanupDuplicatePayments(AppDbContext db)
        {
            // Any failure here is swallowed, so the list still loads.
            try
            {
                // Only payments linked to an invoice (id above zero) are checked.
                var withInvoice = db.Payments.Where(p => p.InvoiceId > 0);
                // Payments count as duplicates when invoice, amount, mode and date and time all
                // match, so equal instalments made at different times are each kept.
                var duplicateGroups = withInvoice
                    .GroupBy(p => new { p.InvoiceId, p.Amount, p.PaymentMode, p.PaymentDate })
                    .Where(g => g.Count() > 1)
                    .ToList();

                bool hasChanges = false;
                foreach (var group in duplicateGroups)
                {
                    var payments = group.OrderBy(p => p.Id).ToList();
                    // Keeps the lowest-Id payment that has remarks, else the lowest Id; e.g. Ids
                    // 4, 7 and 9 with remarks only on 7 keep 7 and remove 4 and 9.
                    var toKeep = payments.FirstOrDefault(p => !string.IsNullOrEmpty(p.Remarks))
                                 ?? payments.First();

                    foreach (var p in payments)
                    {
                        if (p.Id != toKeep.Id)
                        {
                            db.Payments.Remove(p);
                            hasChanges = true;
                        }
                    }
                }

                // One save commits every removal together.
                if (hasChanges)
                    db.SaveChanges();
            }
            catch
            {
                // Ignore cleanup errors
            }
        }

        private void BtnFilter_Click(object sender, RoutedEventArgs e)
        {
            // Yields null when nothing is selected, which loads every mode.
            var mode = (CmbMode.SelectedItem as ComboBoxItem)?.Content?.ToString();
            LoadData(DpFrom.SelectedDate, DpTo.SelectedDate, mode);
        }
    }
}
