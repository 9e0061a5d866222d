/*
 * Drives a point-of-sale page where a cafe sale is entered as grid rows of products and saved as
 * an invoice. LoadData fills the product, checked-in booking and cash/bank account lists from the
 * database, applies the saved default tax rate and mode, then calls ResetForm to start a blank
 * sale. Row edits, row deletes and changes to the discount, paid amount, tax rate or tax mode go
 * to RecalculateTotals, which only updates the displayed figures. ProcessSale recomputes the same
 * figures from the rows, hands the invoice and any payment to InvoiceService, then commits the
 * stock deductions and reloads the page for the next sale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Rooms.Data;
using Rooms.Helpers;
using Rooms.Models;
using Rooms.Services;

namespace Rooms.Views.Rooms
{
    public partial class GridSalePage : Page
    {
        /// <summary>
        /// One service instance handles both invoice numbering and the final POS save for as long
        /// as the page lives.
        /// </summary>
        private readonly InvoiceService _invoiceService = new InvoiceService();
        /// <summary>
        /// Each row added through AddRow has its RowChanged event wired to RecalculateTotals; blank
        /// rows stay in the grid, but totals and saving ignore rows that lack a product or a
        /// positive quantity.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<GridSaleRowModel> SaleItems { get; set; } = new();
        public List<CafeProduct> AllProducts { get; set; } = new();

        /// <summary>
        /// Checked-in bookings cached by LoadData, so ProcessSale can take the selected guest's
        /// name without another query.
        /// </summary>
        private List<Booking> _activeBookings = new();
        /// <summary>
        /// Active accounts of the "Cash &amp; Bank" group, searched by name when the pay mode
        /// changes; the list stays empty if that group is missing.
        /// </summary>
        private List<Account> _cashBankAccounts = new();
        /// <summary>
        /// Last amount that auto-fill wrote into the paid box. While the box still holds this
        /// value, the paid amount keeps following the grand total; once the user types a different
        /// value, it is left alone.
        /// </summary>
        private decimal _autoFilledPaid;

        public GridSalePage()
        {
            InitializeComponent();
            // Bindings in the page's markup resolve against this page, so they can reach SaleItems
            // and AllProducts.
            DataContext = this;
            DgSaleItems.ItemsSource = SaleItems;
            LoadData();
        }

        private void LoadData()
        {
            try
            {
                using var db = new AppDbContext();
                
                // Only available products are offered, sorted by name; LoadData runs again after
                // each sale, so this list is rebuilt from the database.
                AllProducts = db.CafeProducts.Where(p => p.IsAvailable).OrderBy(p => p.ProductName).ToList();
                
                // Guest and Room are included because the display text and ProcessSale read them
                // after the context is disposed.
                _activeBookings = db.Bookings.Include(b => b.Guest).Include(b => b.Room)
                    .Where(b => b.Status == "CheckedIn").OrderBy(b => b.Room.RoomNumber).ToList();
                
                // Anonymous items carry the booking Id as the selected value and a label built
                // from room number and guest name; ProcessSale casts that value back to int.
                CmbRoomBooking.ItemsSource = _activeBookings.Select(b => new { 
                    Id = b.Id, 
                    DisplayName = $"Room {b.Room?.RoomNumber} - {b.Guest?.Name}" 
                }).ToList();
                
                CmbRoomBooking.SelectedValuePath = "Id";
                CmbRoomBooking.DisplayMemberPath = "DisplayName";

                var cashBankGroup = db.AccountGroups.FirstOrDefault(g => g.GroupName == "Cash & Bank");
                if (cashBankGroup != null)
                {
                    _cashBankAccounts = db.Accounts.Where(a => a.GroupId == cashBankGroup.Id && a.IsActive)
                        .OrderBy(a => a.AccountName).ToList();
                    
                    CmbDepositAccount.ItemsSource = _cashBankAccounts;
                    CmbDepositAccount.SelectedValuePath = "Id";
                    CmbDepositAccount.DisplayMemberPath = "AccountName";
                    
                    // Preselects the account named "Cash" as the default deposit account when it
                    // exists.
                    var cashBox = _cashBankAccounts.FirstOrDefault(a => a.AccountName == "Cash");
                    if (cashBox != null) CmbDepositAccount.SelectedValue = cashBox.Id;
                }

                var settings = SettingsManager.Load();
                DpInvoiceDate.SelectedDate = DateTime.Now;
                TxtInvoiceNo.Text = _invoiceService.GenerateInvoiceNo();

                if (CmbTaxRate != null)
                {
                    // The default rate is formatted with at most one decimal to match the item
                    // captions, e.g. 18 becomes "18%" and 12.5 becomes "12.5%".
                    string targetTax = $"{settings.DefaultTaxRate:0.#}%";
                    bool found = false;
                    foreach (ComboBoxItem item in CmbTaxRate.Items)
                    {
                        // The second test also accepts a caption whose text without the percent
                        // sign equals the rate's own string, e.g. "18" for 18.
                        if (item.Content?.ToString() == targetTax || item.Content?.ToString()?.Replace("%", "") == settings.DefaultTaxRate.ToString())
                        {
                            CmbTaxRate.SelectedItem = item;
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        // When no caption matches, the rate is written as text; GetOverallTaxRate
                        // reads Text, so the totals still use it.
                        CmbTaxRate.Text = targetTax;
                    }
                }

                if (CmbTaxMode != null && !string.IsNullOrEmpty(settings.DefaultTaxMode))
                {
                    foreach (ComboBoxItem item in CmbTaxMode.Items)
                    {
                        if (item.Content?.ToString() == settings.DefaultTaxMode)
                        {
                            CmbTaxMode.SelectedItem = item;
                            break;
                        }
                    }
                }

                // ResetForm overwrites the date and invoice number set above, then builds the
                // first blank rows and totals.
                ResetForm();
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining loading steps, so later lists and defaults may
                // stay unset.
                MessageBox.Show("Error initializing Grid Sale Page: " + ex.Message, "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Starts a fresh sale: clears the fields, draws a new invoice number, selects walk-in and
        /// the first pay mode, then seeds three empty rows.
        /// </summary>
        private void ResetForm()
        {
            SaleItems.Clear();
            TxtCustomerName.Text = "";
            TxtCustomerPhone.Text = "";
            TxtNotes.Text = "";
            TxtDiscountInput.Text = "0";
            TxtAmountPaid.Text = "0";
            DpInvoiceDate.SelectedDate = DateTime.Now;
            TxtInvoiceNo.Text = _invoiceService.GenerateInvoiceNo();
            RbWalkIn.IsChecked = true;
            CmbPayMode.SelectedIndex = 0;
            
            AddRow();
            AddRow();
            AddRow();
            // Runs last so the display shows zero totals for the empty rows and reset inputs.
            RecalculateTotals();
        }

        private void AddRow()
        {
            // Line numbers are 1-based and assume contiguous rows; after a delete, ReindexLines
            // restores that.
            var row = new GridSaleRowModel { LineNo = SaleItems.Count + 1 };
            row.RowChanged += RecalculateTotals;
            SaleItems.Add(row);
        }

        private void ReindexLines()
        {
            for (int i = 0; i < SaleItems.Count; i++) SaleItems[i].LineNo = i + 1;
        }

        private void BtnAddRow_Click(object sender, RoutedEventArgs e) => AddRow();
        private void BtnClearRows_Click(object sender, RoutedEventArgs e)
        {
            // Leaves a single empty row rather than an empty grid.
            SaleItems.Clear();
            AddRow();
            RecalculateTotals();
        }

        private void BtnDeleteRow_Click(object sender, RoutedEventArgs e)
        {
            // The delete button carries its row in Tag; a click from any other source is ignored.
            if (sender is Button btn && btn.Tag is GridSaleRowModel row)
            {
                // Detached first so the removed row can no longer trigger a recalculation.
                row.RowChanged -= RecalculateTotals;
                SaleItems.Remove(row);
                ReindexLines();
                RecalculateTotals();
            }
        }

        private void CustType_Changed(object sender, RoutedEventArgs e)
        {
            // WPF can raise this while InitializeComponent is still loading the page, before these
            // panels are assigned.
            if (SpWalkInCustomer == null || SpRoomGuestCustomer == null) return;
            if (RbRoomGuest.IsChecked == true)
            {
                SpWalkInCustomer.Visibility = Visibility.Collapsed;
                SpRoomGuestCustomer.Visibility = Visibility.Visible;
                // Room guests default to the "Room Charge" pay mode when that item exists;
                // ProcessSale records no payment for them either way.
                if (CmbPayMode != null)
                {
                    foreach (ComboBoxItem item in CmbPayMode.Items)
                    {
                        if (item.Content?.ToString() == "Room Charge")
                        {
                            CmbPayMode.SelectedItem = item;
                            break;
                        }
                    }
                }
            }
            else
            {
                SpWalkInCustomer.Visibility = Visibility.Visible;
                SpRoomGuestCustomer.Visibility = Visibility.Collapsed;
                // Switching back to walk-in undoes only "Room Charge"; any other chosen mode is
                // kept.
                if (CmbPayMode != null && (CmbPayMode.SelectedItem as ComboBoxItem)?.Content?.ToString() == "Room Charge")
                {
                    CmbPayMode.SelectedIndex = 0;
                }
            }
        }

        private void CmbPayMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbDepositAccount == null || CmbPayMode == null) return;
            var selectedItem = CmbPayMode.SelectedItem as ComboBoxItem;
            string method = selectedItem?.Content?.ToString() ?? "";

            // Maps the pay mode to a deposit account by account name. Modes with no mapping, such
            // as "Room Charge", or a named account that doesn't exist leave the current selection
            // unchanged.
            if (method == "Cash")
            {
                var cashAcc = _cashBankAccounts.FirstOrDefault(a => a.AccountName == "Cash");
                if (cashAcc != null) CmbDepositAccount.SelectedValue = cashAcc.Id;
            }
            else if (method == "UPI" || method == "Card" || method == "Bank Transfer")
            {
                var bankAcc = _cashBankAccounts.FirstOrDefault(a => a.AccountName == "Bank Account");
                if (bankAcc != null) CmbDepositAccount.SelectedValue = bankAcc.Id;
            }
        }

        private void CmbTaxMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RecalculateTotals();
        }

        private void CmbTaxRate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RecalculateTotals();
        }

        private void CmbTaxRate_TextChanged(object sender, TextChangedEventArgs e)
        {
            RecalculateTotals();
        }

        private void TxtDiscountInput_TextChanged(object sender, TextChangedEventArgs e) => RecalculateTotals();
        private void TxtAmountPaid_TextChanged(object sender, TextChangedEventArgs e) => RecalculateTotals();

        private decimal GetOverallTaxRate()
        {
            if (CmbTaxRate == null) return 0m;
            // Accepts "12.5%" or "12.5" as 12.5; empty or unparsable text yields 0, so rows
            // without their own rate go untaxed.
            string text = CmbTaxRate.Text.Replace("%", "").Trim();
            if (decimal.TryParse(text, out decimal pct))
                return pct;
            return 0m;
        }

        private void RecalculateTotals()
        {
            // Skips calls made during page load, before the total fields exist.
            if (TxtSubTotal == null || TxtGrandTotal == null) return;

            // A missing mode selection is treated as Exclusive.
            string taxMode = (CmbTaxMode?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Exclusive";
            decimal overallTaxRate = GetOverallTaxRate();

            decimal grossSub = 0;
            decimal perRowTotalTax = 0;

            foreach (var item in SaleItems)
            {
                if (item.SelectedProduct != null && item.Qty > 0)
                {
                    grossSub += item.LineSubTotal;
                    // A row's own positive rate overrides the page-wide rate.
                    decimal itemTaxRate = item.TaxPercent > 0 ? item.TaxPercent : overallTaxRate;
                    
                    if (taxMode == "Exclusive" && itemTaxRate > 0)
                    {
                        // Exclusive tax is added on top: a 200 line at 5% adds 10.
                        perRowTotalTax += (item.LineSubTotal * (itemTaxRate / 100m));
                    }
                    else if (taxMode == "Inclusive" && itemTaxRate > 0)
                    {
                        // Inclusive tax is extracted from the line: a 210 line at 5% holds 210 -
                        // 210/1.05 = 10.
                        perRowTotalTax += (item.LineSubTotal - (item.LineSubTotal / (1m + (itemTaxRate / 100m))));
                    }
                }
            }

            // Unparsable discount text counts as 0.
            decimal discount = 0;
            if (TxtDiscountInput != null)
                decimal.TryParse(TxtDiscountInput.Text, out discount);

            decimal grandTotal = 0;
            // Exclusive totals add the tax, while inclusive totals already contain it; both are
            // clamped at zero, e.g. 200 + 10 - 20 = 190 exclusive and 210 - 20 = 190 inclusive.
            if (taxMode == "Exclusive")
                grandTotal = Math.Max(0, (grossSub + perRowTotalTax) - discount);
            else
                grandTotal = Math.Max(0, grossSub - discount);

            decimal paidAmount = 0;
            if (TxtAmountPaid != null)
                decimal.TryParse(TxtAmountPaid.Text, out paidAmount);

            // AUTO-FILL EXACT AMOUNT: If AmountPaid is 0, or still the amount filled in before, and we are not a room guest charge, auto-fill with Net Amount Due
            if ((paidAmount == 0 || paidAmount == _autoFilledPaid) && RbWalkIn.IsChecked == true && grandTotal > 0 && TxtAmountPaid != null && !TxtAmountPaid.IsFocused)
            {
                // Skipped for room guests, for a zero total and while the user is typing in the
                // paid box.
                _autoFilledPaid = grandTotal;
                paidAmount = grandTotal;
                TxtAmountPaid.Text = paidAmount.ToString("N2");
            }

            // A positive value is change to return and a negative value is money still owed; e.g.
            // paying 200 against 190 shows change of 10.
            decimal balanceDue = paidAmount - grandTotal;

            TxtSubTotal.Text = $"₹{grossSub:N2}";
            TxtTaxAmount.Text = $"₹{perRowTotalTax:N2}";
            TxtDiscount.Text = $"-₹{discount:N2}";
            TxtGrandTotal.Text = $"₹{grandTotal:N2}";
            
            if (balanceDue >= 0)
            {
                LblBalanceText.Text = "Change / Return:";
                TxtBalanceDue.Text = $"₹{balanceDue:N2}";
                TxtBalanceDue.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#16A34A"));
            }
            else
            {
                LblBalanceText.Text = "Balance Due:";
                // The owed amount is shown as a positive figure under the Balance Due label.
                TxtBalanceDue.Text = $"₹{Math.Abs(balanceDue):N2}";
                TxtBalanceDue.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E11D48"));
            }
        }

        private void BtnNewSale_Click(object sender, RoutedEventArgs e) => ResetForm();
        private void BtnSaveSale_Click(object sender, RoutedEventArgs e) => ProcessSale(false);
        private void BtnSaveAndPrint_Click(object sender, RoutedEventArgs e) => ProcessSale(true);

        private void ProcessSale(bool shouldPrint)
        {
            // Uses the same non-empty rows as the totals display, and recomputes the figures
            // instead of reading the shown text.
            var validItems = SaleItems.Where(i => i.SelectedProduct != null && i.Qty > 0).ToList();
            if (!validItems.Any())
            {
                MessageBox.Show("Please select at least one product and enter a valid quantity before saving.", "No Items Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int? bookingId = null;
            string customerName = TxtCustomerName.Text.Trim();

            if (RbRoomGuest.IsChecked == true)
            {
                if (CmbRoomBooking.SelectedValue == null)
                {
                    MessageBox.Show("Please select the Room Guest to charge this sale.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // SelectedValue is the booking Id taken from the anonymous items built in
                // LoadData.
                bookingId = (int)CmbRoomBooking.SelectedValue;
                var booking = _activeBookings.FirstOrDefault(b => b.Id == bookingId);
                // Falls back to "Room Guest" when the booking or its guest is not found in the
                // cache.
                customerName = booking?.Guest?.Name ?? "Room Guest";
            }
            else
            {
                if (string.IsNullOrEmpty(customerName)) customerName = "Walk-in Customer";
            }

            string taxMode = (CmbTaxMode?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Exclusive";
            decimal overallTaxRate = GetOverallTaxRate();

            decimal grossSub = validItems.Sum(i => i.LineSubTotal);
            decimal totalTax = 0;

            foreach (var item in validItems)
            {
                // Same per-row rate rule as RecalculateTotals; a zero rate adds zero tax here.
                decimal itemTaxRate = item.TaxPercent > 0 ? item.TaxPercent : overallTaxRate;
                if (taxMode == "Exclusive")
                {
                    totalTax += (item.LineSubTotal * (itemTaxRate / 100m));
                }
                else if (taxMode == "Inclusive")
                {
                    totalTax += (item.LineSubTotal - (item.LineSubTotal / (1m + (itemTaxRate / 100m))));
                }
            }

            decimal discount = 0;
            decimal.TryParse(TxtDiscountInput.Text, out discount);
            
            decimal grandTotal = taxMode == "Exclusive" ? Math.Max(0, (grossSub + totalTax) - discount) : Math.Max(0, grossSub - discount);

            decimal paidAmount = 0;
            decimal.TryParse(TxtAmountPaid.Text, out paidAmount);
            // Room guest sales are charged to the booking, so nothing is recorded as paid and the
            // full total stays as balance due.
            if (bookingId != null) paidAmount = 0;

            try
            {
                using var db = new AppDbContext();

                // Stock is reduced on entities tracked by this context; products that are no
                // longer found are skipped.
                foreach (var item in validItems)
                {
                    var product = db.CafeProducts.Find(item.SelectedProduct.Id);
                    if (product != null)
                        product.StockQuantity -= (decimal)item.Qty;
                }

                // Rows with their own rate note it in the item description, since the invoice's
                // TaxPercent holds only the page-wide rate.
                var invoiceItems = validItems.Select(item => new InvoiceItem
                {
                    Description = item.TaxPercent > 0 ? $"{item.SelectedProduct.ProductName} (Tax {item.TaxPercent:G}%)" : item.SelectedProduct.ProductName,
                    Qty = (decimal)item.Qty,
                    Rate = item.Price,
                    Amount = item.LineSubTotal
                }).ToList();

                // BalanceDue is net minus paid, the opposite sign of the on-screen balance, so an
                // overpayment is stored as a negative value.
                var invoice = new Invoice
                {
                    InvoiceNo = TxtInvoiceNo.Text,
                    BookingId = bookingId,
                    CustomerName = customerName,
                    InvoiceDate = DpInvoiceDate.SelectedDate ?? DateTime.Now,
                    SubTotal = grossSub,
                    TaxAmount = totalTax,
                    TaxMode = taxMode,
                    TaxPercent = overallTaxRate,
                    DiscountAmount = discount,
                    NetAmount = grandTotal,
                    PaidAmount = paidAmount,
                    BalanceDue = grandTotal - paidAmount,
                    Notes = TxtNotes.Text.Trim(),
                    Items = invoiceItems,
                    IsCafe = true
                };

                // A payment is attached only when something was paid. It uses the selected pay
                // mode (Cash if none is selected) and the deposit account, which may be null.
                if (paidAmount > 0)
                {
                    string method = (CmbPayMode.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Cash";
                    int? accId = (int?)CmbDepositAccount.SelectedValue;
                    invoice.Payments.Add(new Payment
                    {
                        Amount = paidAmount,
                        PaymentMode = method,
                        AccountId = accId,
                        PaymentDate = DateTime.Now
                    });
                }

                // The invoice is persisted first by the service, so a failed save leaves the
                // stock untouched. This then commits only the stock changes made through this
                // context.
                _invoiceService.SavePOSInvoice(invoice);

                db.SaveChanges();

                // Printing comes after both saves, so an exception from it reaches the catch below
                // after the sale is already stored.
                if (shouldPrint)
                    ThermalPrintService.PrintInvoice(invoice);

                MessageBox.Show($"Sale completed successfully! Invoice #{invoice.InvoiceNo} created and inventory stock updated.", "Sale Completed", MessageBoxButton.OK, MessageBoxImage.Information);
                // Reloading refreshes products and bookings, then resets the form with a new
                // invoice number.
                LoadData();
            }
            catch (Exception ex)
            {
                // On failure the form keeps its contents, so the sale can be retried.
                MessageBox.Show($"Error completing sale: {ex.Message}", "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
