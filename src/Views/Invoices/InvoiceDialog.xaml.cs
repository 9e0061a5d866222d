/*
 * Shows one invoice in a window, where the user can change its tax and discount, record payments
 * against a cash or bank ledger, and print it. The constructor fills the ledger picker with
 * accounts in the "Cash & Bank" group. LoadInvoice then reads the invoice from InvoiceService and
 * writes its totals, tax settings, items and payments into the controls. Each change is sent to
 * the service by invoice id and followed by a new LoadInvoice, so _invoice is read again after
 * every successful update instead of being edited in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Rooms.Models;
using Rooms.Services;

namespace Rooms.Views.Invoices
{
    public partial class InvoiceDialog : Window
    {
        private readonly InvoiceService _service = new();
        private readonly ReportService _reportService = new();
        private readonly AccountingService _accountingService = new();
        /// <summary>
        /// Null until LoadInvoice runs, and still null if the service returns no invoice for the
        /// id; both print handlers check for this.
        /// </summary>
        private Invoice _invoice;
        private readonly int _invoiceId;

        public InvoiceDialog(int invoiceId)
        {
            InitializeComponent();
            _invoiceId = invoiceId;

            // Fetch Cash & Bank ledgers for payment posting
            var cashBankLedgers = _accountingService.GetAllAccounts()
                .Where(a => a.Group?.GroupName == "Cash & Bank")
                .ToList();
            // CmbPayMode_SelectionChanged looks up ledgers only when ItemsSource is a
            // List<Account>, so keep this a List for automatic ledger selection to keep working.
            CmbAccount.ItemsSource = cashBankLedgers;

            // Default to Cash ledger if available
            var defaultCash = cashBankLedgers.FirstOrDefault(a => a.AccountName == "Cash");
            if (defaultCash != null) CmbAccount.SelectedItem = defaultCash;

            LoadInvoice();
        }

        private void LoadInvoice()
        {
            _invoice = _service.GetInvoiceById(_invoiceId);
            // With no invoice, the controls keep their XAML defaults and no items or payments are
            // bound.
            if (_invoice == null) return;

            // The checks run in a fixed order: cafe, then party hall, then room booking. A cafe
            // invoice that also has a booking is therefore still labelled "Customer".
            string partyLabel = _invoice.IsCafe ? "Customer" : _invoice.PartyHallBooking != null ? "Organizer / Guest" : _invoice.Booking != null ? "Guest" : "Client / Customer";
            string clientName = _invoice.DisplayCustomerName;
            // A booking shows the room number with check-in and check-out day and month only when
            // its Room is loaded. A booking without a Room falls through to the party hall, cafe
            // or general text.
            string activeDetails = _invoice.Booking?.Room != null
                ? $"Room {_invoice.Booking.Room.RoomNumber} | {_invoice.Booking.CheckIn:dd-MMM} → {_invoice.Booking.CheckOut:dd-MMM}"
                : _invoice.PartyHallBooking != null
                    ? $"{_invoice.PartyHallBooking.HallName} | {_invoice.PartyHallBooking.EventDate:dd-MMM-yyyy}"
                    : (_invoice.IsCafe ? "Cafe / POS Order" : "Project / General Billing");

            TxtInvoiceNo.Text = $"{_invoice.InvoiceCategory} #{_invoice.InvoiceNo}";
            TxtGuestInfo.Text = $"{partyLabel}: {clientName}  |  {activeDetails}  |  Date: {_invoice.InvoiceDate:dd-MMM-yyyy}";
            TxtNetAmount.Text = $"₹ {_invoice.NetAmount:N2}";
            TxtStatus.Text = _invoice.Status;
            TxtSubTotal.Text = $"₹ {_invoice.SubTotal:N2}";
            TxtTaxAmount.Text = $"₹ {_invoice.TaxAmount:N2}";
            TxtDiscount.Text = $"₹ {_invoice.DiscountAmount:N2}";
            TxtPaid.Text = $"₹ {_invoice.PaidAmount:N2}";
            TxtBalance.Text = $"₹ {_invoice.BalanceDue:N2}";

            TxtTaxRateText(_invoice.TaxPercent);
            // The "0.##" format drops trailing zeros, so 150.50 shows as "150.5" and 200.00 shows
            // as "200".
            TxtDiscountInput.Text = _invoice.DiscountAmount.ToString("0.##");

            // Select Tax Mode
            foreach (ComboBoxItem item in CmbTaxMode.Items)
            {
                // Matching is on exact text; if no item matches the invoice's TaxMode, the current
                // selection stays.
                if (item.Content?.ToString() == _invoice.TaxMode)
                {
                    CmbTaxMode.SelectedItem = item;
                    break;
                }
            }

            // Bind Invoice Items and Payments
            DgItems.ItemsSource = _invoice.Items;
            DgPayments.ItemsSource = _invoice.Payments;
        }

        /// <summary>
        /// Selects the preset whose content is exactly the rate formatted with G plus "%", for
        /// example 12 becomes "12%". The match is on text, so the number's formatting must equal
        /// the item's content.
        /// </summary>
        private void TxtTaxRateText(decimal val)
        {
            string target = $"{val:G}%";
            bool found = false;
            foreach (ComboBoxItem item in CmbTaxRate.Items)
            {
                if (item.Content?.ToString() == target)
                {
                    CmbTaxRate.SelectedItem = item;
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                // When no preset matches, the rate is put into the combo's text instead.
                CmbTaxRate.Text = target;
            }
        }

        private void BtnUpdateTaxDiscount_Click(object sender, RoutedEventArgs e)
        {
            // Typed text is tried first with "%" removed, so "12 %" parses as 12. If that fails,
            // the selected item's content is parsed. If both fail, TryParse leaves the rate at 0.
            string rateStr = CmbTaxRate.Text?.Replace("%", "").Trim() ?? "0";
            if (!decimal.TryParse(rateStr, out decimal rate))
            {
                if (CmbTaxRate.SelectedItem is ComboBoxItem item)
                    decimal.TryParse(item.Content?.ToString()?.Replace("%", "").Trim() ?? "0", out rate);
            }

            // An empty or non-numeric discount becomes 0.
            decimal.TryParse(TxtDiscountInput.Text.Trim(), out decimal disc);
            string mode = (CmbTaxMode.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Exclusive";

            try
            {
                _service.ApplyTaxAndDiscount(_invoiceId, rate, mode, disc);
                // Reloading shows the totals as the service recomputed them; this runs only if the
                // update did not throw.
                LoadInvoice();
                MessageBox.Show("Tax & Discount updated successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error updating tax & discount: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CmbPayMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // These null checks cover calls made while the named controls are still unassigned.
            if (CmbAccount == null || CmbPayMode == null) return;
            if (CmbPayMode.SelectedItem is not ComboBoxItem modeItem) return;

            string mode = modeItem.Content?.ToString() ?? "Cash";
            // BankTransfer, Card, UPI and Cheque map to the "Bank Account" ledger, and every other
            // mode maps to "Cash". If no ledger has that name, the selection is left unchanged.
            string targetAccName = mode == "BankTransfer" || mode == "Card" || mode == "UPI" || mode == "Cheque" ? "Bank Account" : "Cash";

            if (CmbAccount.ItemsSource is List<Account> accList)
            {
                var acc = accList.FirstOrDefault(a => a.AccountName == targetAccName);
                if (acc != null) CmbAccount.SelectedItem = acc;
            }
        }

        private void BtnAddPayment_Click(object sender, RoutedEventArgs e)
        {
            // Rejects non-numeric, zero and negative amounts before the service is called.
            if (!decimal.TryParse(TxtPayAmount.Text, out decimal amt) || amt <= 0)
            {
                MessageBox.Show("Enter a valid payment amount.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string mode = (CmbPayMode.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Cash";
            int? accId = null;
            // With no ledger selected, a null account id is passed on.
            if (CmbAccount.SelectedItem is Account sel) accId = sel.Id;

            try
            {
                _service.AddPayment(_invoiceId, amt, mode, TxtPayRef.Text.Trim(), null, accId);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error adding payment: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Returning here keeps the typed amount and reference, so the user can correct
                // them and retry.
                return;
            }
            
            // The reload and the clearing of inputs happen only after the payment was accepted.
            LoadInvoice();
            TxtPayAmount.Clear();
            TxtPayRef.Clear();
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            if (_invoice != null)
            {
                // The PDF is built from the invoice as last loaded, so it includes any updates
                // made in this dialog.
                string path = _reportService.GenerateInvoicePdf(_invoice);
                _reportService.OpenPdf(path);
            }
        }

        private void BtnPrintThermal_Click(object sender, RoutedEventArgs e)
        {
            if (_invoice != null)
            {
                ThermalPrintService.PrintInvoice(_invoice);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
