/*
 * Lists invoices in a grid filtered by module, and reloads the list every 25 seconds while the
 * page is shown. The filter comes from the constructor argument or from the Tag of the chosen
 * module combo item. LoadData reads every invoice from InvoiceService on a background task,
 * filters them, then sets the header title and the grid's source. Row buttons carry the invoice id
 * in their Tag: View opens InvoiceDialog modally and reloads afterwards, and Print builds and
 * opens a PDF.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Rooms.Services;
using Rooms;

namespace Rooms.Views.Invoices
{
    public partial class InvoiceListPage : Page
    {
        private readonly InvoiceService _service = new();
        private readonly ReportService _reportService = new();
        private DispatcherTimer _autoRefreshTimer;
        /// <summary>
        /// Expected values are "All", "Hotel", "Cafe" and "PartyHall"; any other value shows every
        /// invoice under the "All" title.
        /// </summary>
        private string _activeModuleFilter = "All";

        public InvoiceListPage(string initialFilter = "All")
        {
            InitializeComponent();
            _activeModuleFilter = initialFilter;
            SetFilterComboBox(initialFilter);
            LoadData();
            SetupAutoRefreshTimer();
        }

        private void SetFilterComboBox(string filter)
        {
            if (CmbModuleFilter == null) return;
            foreach (ComboBoxItem item in CmbModuleFilter.Items)
            {
                // Items are matched by Tag, not by displayed text.
                if (item.Tag?.ToString() == filter)
                {
                    CmbModuleFilter.SelectedItem = item;
                    break;
                }
            }
        }

        private void CmbModuleFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbModuleFilter.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            {
                _activeModuleFilter = tag;
                LoadData();
            }
        }

        private void SetupAutoRefreshTimer()
        {
            _autoRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(25) };
            _autoRefreshTimer.Tick += (s, e) => LoadData();
            _autoRefreshTimer.Start();
            // The timer is stopped on Unloaded, and nothing in this page starts it again.
            this.Unloaded += (s, e) => _autoRefreshTimer?.Stop();
        }

        private async void LoadData()
        {
            if (DgInvoices == null) return;
            // The filter is copied before the await, so a filter change during the load does not
            // alter which filter this call applies. Overlapping loads can finish in any order, and
            // the last one to finish sets the grid.
            string filter = _activeModuleFilter;
            
            // Load and filter invoices on a background thread
            var invoices = await Task.Run(() =>
            {
                var all = _service.GetAllInvoices();
                // Hotel takes non-cafe invoices that have a BookingId, and PartyHall takes
                // non-cafe invoices that have a PartyHallBookingId. An invoice with both ids
                // appears under both filters.
                if (filter == "Hotel") return all.Where(i => !i.IsCafe && i.BookingId != null).ToList();
                if (filter == "Cafe") return all.Where(i => i.IsCafe).ToList();
                if (filter == "PartyHall") return all.Where(i => !i.IsCafe && i.PartyHallBookingId != null).ToList();
                return all;
            });

            if (TxtTitleHeader != null)
            {
                TxtTitleHeader.Text = filter switch
                {
                    "Hotel" => "🛏 Room & Hotel Invoices",
                    "Cafe" => "☕ Cafe POS Sales Invoices",
                    "PartyHall" => "🎉 Party Hall Invoices",
                    _ => "🌐 All Enterprise Master Invoices"
                };
            }

            // After the await, execution resumes on the dispatcher thread, so the grid can be
            // updated here.
            DgInvoices.ItemsSource = invoices;
        }

        private void BtnView_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is int invoiceId)
            {
                var win = new InvoiceDialog(invoiceId) { Owner = Window.GetWindow(this) };
                win.ShowDialog();
                // The list is reloaded after the dialog closes, because payments, tax or discount
                // may have changed.
                LoadData();
            }
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is int invoiceId)
            {
                // The invoice is fetched again by id, so the PDF reflects current data rather than
                // the grid row.
                var inv = _service.GetInvoiceById(invoiceId);
                if (inv != null)
                {
                    string path = _reportService.GenerateInvoicePdf(inv);
                    _reportService.OpenPdf(path);
                }
            }
        }
    }
}
