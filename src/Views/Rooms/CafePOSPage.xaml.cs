/*
 * A café point-of-sale page. At construction it loads available products, checked-in room bookings
 * and active cash/bank accounts, then builds the category buttons and product tiles in code.
 * Clicking a tile adds to an in-memory cart. Every change to the cart, tax or discount goes
 * through UpdateTotals, which recomputes subtotal, tax and net payable in CalculateCartTotals.
 * Completing an order runs that same calculation to build an Invoice, either charged to a room
 * booking as an unpaid balance or paid at once with a Payment record. It saves the invoice through
 * InvoiceService, optionally prints it, and then resets the cart and the charge-to-room controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Rooms.Data;
using Rooms.Helpers;
using Rooms.Models;
using Rooms.Services;

namespace Rooms.Views.Rooms
{
    public partial class CafePOSPage : Page
    {
        /// <summary>
        /// One service instance is reused for every order placed from this page.
        /// </summary>
        private readonly InvoiceService _invoiceService = new InvoiceService();
        /// <summary>
        /// Holds only products flagged available, sorted by name. It is loaded once in LoadData, so
        /// products added or changed later are not shown until the page is rebuilt.
        /// </summary>
        private List<CafeProduct> _allProducts = new List<CafeProduct>();
        /// <summary>
        /// The cart holds one CartItem per product id. Repeated tile clicks raise Qty instead of
        /// adding a duplicate line.
        /// </summary>
        private List<CartItem> _cart = new List<CartItem>();
        /// <summary>
        /// Kept beside the combo box's anonymous display items, which carry only Id and
        /// DisplayName.
        /// </summary>
        private List<Booking> _activeBookings = new List<Booking>();
        /// <summary>
        /// Read by CmbPayMode_SelectionChanged to pick the deposit account by its exact name.
        /// </summary>
        private List<Account> _cashBankAccounts = new List<Account>();
        /// <summary>
        /// "All" is a sentinel that matches the Tag of the "All Items" button and turns off
        /// category filtering in RenderProducts.
        /// </summary>
        private string _selectedCategory = "All";

        public CafePOSPage()
        {
            InitializeComponent();
            LoadData();
        }

        private void LoadData()
        {
            try
            {
                // One short-lived context serves all queries. The entities are materialised with
                // ToList so they stay usable after disposal.
                using (var db = new AppDbContext())
                {
                    // 1. Load products
                    _allProducts = db.CafeProducts.Where(p => p.IsAvailable).OrderBy(p => p.ProductName).ToList();

                    // 2. Load active room bookings
                    _activeBookings = db.Bookings
                        .Include(b => b.Guest)
                        .Include(b => b.Room)
                        .Where(b => b.Status == "CheckedIn")
                        .OrderBy(b => b.Room.RoomNumber)
                        .ToList();

                    // The combo box binds to projected anonymous objects, so SelectedValue yields
                    // the booking Id (an int) that BtnCompleteOrder casts directly. The
                    // null-conditional access leaves a blank part in the label when Room or Guest
                    // is missing.
                    CmbRoomBooking.ItemsSource = _activeBookings.Select(b => new
                    {
                        Id = b.Id,
                        DisplayName = "Room " + b.Room?.RoomNumber + " - " + b.Guest?.Name
                    }).ToList();
                    CmbRoomBooking.SelectedValuePath = "Id";
                    CmbRoomBooking.DisplayMemberPath = "DisplayName";

                    // 3. Load cash & bank accounts
                    var cashBankGroup = db.AccountGroups.FirstOrDefault(g => g.GroupName == "Cash & Bank");
                    // If no group is named exactly "Cash & Bank", the account list stays empty and
                    // the deposit combo box is left unbound.
                    if (cashBankGroup != null)
                    {
                        _cashBankAccounts = db.Accounts
                            .Where(a => a.GroupId == cashBankGroup.Id && a.IsActive)
                            .OrderBy(a => a.AccountName)
                            .ToList();

                        CmbDepositAccount.ItemsSource = _cashBankAccounts;
                        CmbDepositAccount.SelectedValuePath = "Id";
                        CmbDepositAccount.DisplayMemberPath = "AccountName";

                        // "Cash" is preselected to match the default pay mode, the same name
                        // CmbPayMode_SelectionChanged looks up.
                        var cashAcc = _cashBankAccounts.FirstOrDefault(a => a.AccountName == "Cash");
                        if (cashAcc != null)
                        {
                            CmbDepositAccount.SelectedValue = cashAcc.Id;
                        }
                    }

                    // 4. Default tax settings
                    var settings = SettingsManager.Load();
                    if (CmbTaxRate != null)
                    {
                        // The "0.#" format drops a trailing zero, so a rate of 18 gives "18%" and
                        // 12.5 gives "12.5%", matching labels written that way.
                        string target = $"{settings.DefaultTaxRate:0.#}%";
                        bool matched = false;
                        foreach (ComboBoxItem item in CmbTaxRate.Items)
                        {
                            if (item.Content?.ToString() == target || item.Content?.ToString()?.Replace("%", "") == settings.DefaultTaxRate.ToString())
                            {
                                CmbTaxRate.SelectedItem = item;
                                matched = true;
                                break;
                            }
                        }
                        if (!matched)
                        {
                            // When no item matches, the rate is put in the text instead.
                            // CalculateCartTotals reads Text before SelectedItem, so this value
                            // still drives the tax.
                            CmbTaxRate.Text = target;
                        }
                    }

                    // Modes are matched on the item's exact Content text. With no match the XAML
                    // default selection stays.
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

                    // Rendering runs after both tax combo boxes are set, so the first totals shown
                    // already use the default tax settings.
                    RenderCategoryButtons();
                    RenderProducts();
                    UpdateTotals();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error initializing Cafe POS: " + ex.Message, "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RenderCategoryButtons()
        {
            // A null panel means the named element is not available yet. Rendering is skipped
            // rather than throwing.
            if (CategoriesPanel == null) return;
            CategoriesPanel.Children.Clear();

            // "All Items" button
            var allBtn = new Button
            {
                Content = "All Items",
                Style = _selectedCategory == "All" ? (Style)FindResource("PrimaryButton") : (Style)FindResource("GhostButton"),
                Tag = "All",
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(14, 6, 14, 6),
                Height = 34,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Every button shares Category_Click, which reads the category back from Tag, not from
            // Content, because the first button's label "All Items" differs from its tag "All".
            allBtn.Click += Category_Click;
            CategoriesPanel.Children.Add(allBtn);

            // dynamic categories
            var settings = SettingsManager.Load();
            // Categories come from settings, not from the products. A product whose Category is in
            // no setting is reachable only through "All Items" or search.
            foreach (string cat in settings.CafeCategories)
            {
                var btn = new Button
                {
                    Content = cat,
                    Style = _selectedCategory == cat ? (Style)FindResource("PrimaryButton") : (Style)FindResource("GhostButton"),
                    Tag = cat,
                    Margin = new Thickness(0, 0, 8, 0),
                    Padding = new Thickness(14, 6, 14, 6),
                    Height = 34,
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                btn.Click += Category_Click;
                CategoriesPanel.Children.Add(btn);
            }
        }

        private void RenderProducts()
        {
            ProductsWrapPanel.Children.Clear();
            // Both the search text and the product names are lower-cased, so matching ignores case
            // and finds the text anywhere in the name.
            string search = TxtSearch.Text.Trim().ToLower();

            var filtered = _allProducts.AsEnumerable();
            if (_selectedCategory != "All")
            {
                // The category must equal the product's Category exactly, including case and
                // spacing.
                filtered = filtered.Where(p => p.Category == _selectedCategory);
            }
            if (!string.IsNullOrEmpty(search))
            {
                filtered = filtered.Where(p => p.ProductName.ToLower().Contains(search));
            }

            foreach (var product in filtered)
            {
                // The product object is stored in Tag so ProductTile_Click can add it to the cart
                // without another lookup.
                var tileBorder = new Button
                {
                    Width = 145,
                    Height = 100,
                    Margin = new Thickness(7),
                    Background = Brushes.White,
                    BorderThickness = new Thickness(1),
                    BorderBrush = new BrushConverter().ConvertFromString("#CBD5E1") as Brush,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = product
                };

                var stack = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(6)
                };

                stack.Children.Add(new TextBlock
                {
                    Text = product.ProductName,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 13,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new BrushConverter().ConvertFromString("#1E293B") as Brush
                });

                stack.Children.Add(new TextBlock
                {
                    Text = $"₹{product.Price:N2}",
                    FontWeight = FontWeights.Bold,
                    FontSize = 13,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = new BrushConverter().ConvertFromString("#0F766E") as Brush,
                    Margin = new Thickness(0, 6, 0, 0)
                });

                tileBorder.Content = stack;
                tileBorder.Click += ProductTile_Click;
                ProductsWrapPanel.Children.Add(tileBorder);
            }
        }

        private void ProductTile_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is CafeProduct product)
            {
                // Lines are matched on ProductId, so two tiles for the same product add to the
                // same line.
                var existing = _cart.FirstOrDefault(item => item.ProductId == product.Id);
                if (existing != null)
                {
                    existing.Qty += 1;
                }
                else
                {
                    // The price and tax rate are copied onto the cart line at the moment of
                    // adding.
                    _cart.Add(new CartItem
                    {
                        ProductId = product.Id,
                        ProductName = product.ProductName,
                        Price = product.Price,
                        TaxPercent = product.TaxPercent,
                        Qty = 1
                    });
                }
                RefreshCart();
            }
        }

        private void RefreshCart()
        {
            // _cart is a plain List with no change notifications. Clearing and re-setting
            // ItemsSource makes the ListView rebuild its rows, so added or removed lines and new
            // Qty values appear.
            LvCart.ItemsSource = null;
            LvCart.ItemsSource = _cart;
            UpdateTotals();
        }

        private void CmbTaxMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateTotals();
        }

        /// <summary>
        /// Subtotal, tax and net are computed from the cart, the selected tax mode, the rate typed
        /// or picked in CmbTaxRate, and the discount text. With no mode selected, "Exclusive" is
        /// used.
        /// </summary>
        private (decimal Sub, decimal Tax, decimal Net) CalculateCartTotals()
        {
            string selectedMode = (CmbTaxMode?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Exclusive";

            decimal globalCartTaxRate = 0;
            if (CmbTaxRate != null)
            {
                string rateStr = CmbTaxRate.Text?.Replace("%", "").Trim();
                // The typed text is tried first. If it does not parse, the selected item's label
                // is tried. TryParse sets the rate to 0 on failure, so unreadable input means no
                // global tax.
                if (!decimal.TryParse(rateStr, out globalCartTaxRate))
                {
                    if (CmbTaxRate.SelectedItem is ComboBoxItem selectedRateItem)
                    {
                        rateStr = selectedRateItem.Content?.ToString()?.Replace("%", "").Trim();
                        if (!string.IsNullOrEmpty(rateStr))
                        {
                            decimal.TryParse(rateStr, out globalCartTaxRate);
                        }
                    }
                }
            }

            // rawSum is the sum of each line's TotalAmount. In "None" and "Inclusive" mode it is
            // treated as the full amount payable.
            decimal rawSum = _cart.Sum(item => item.TotalAmount);
            decimal kotSub = 0, kotTax = 0;

            if (selectedMode == "None")
            {
                kotSub = rawSum;
                kotTax = 0;
            }
            else if (selectedMode == "Inclusive")
            {
                decimal accumulatedSub = 0, accumulatedTax = 0;
                foreach (var item in _cart)
                {
                    // A product's own TaxPercent takes precedence, and the global rate applies
                    // only to lines whose own rate is zero or less.
                    decimal itemTaxRate = item.TaxPercent > 0 ? item.TaxPercent : globalCartTaxRate;
                    decimal itemLineTotal = item.TotalAmount;

                    if (itemTaxRate > 0)
                    {
                        // In Inclusive mode the unit price is taken to contain the tax, so the
                        // base is derived backwards. Example: a line of 2 at 118 at 18% with
                        // TotalAmount 236 gives unitBase 118 / 1.18 = 100, sub 200, tax 236 − 200
                        // = 36.
                        decimal unitBase = item.Price / (1 + (itemTaxRate / 100m));
                        decimal lineSubAmt = item.Qty * unitBase;
                        // Tax is taken as the line total minus the derived base, so base plus tax
                        // always adds back to TotalAmount without separate rounding.
                        decimal lineTaxAmt = itemLineTotal - lineSubAmt;

                        accumulatedTax += lineTaxAmt;
                        accumulatedSub += lineSubAmt;
                    }
                    else
                    {
                        accumulatedSub += itemLineTotal;
                    }
                }
                kotSub = accumulatedSub;
                kotTax = accumulatedTax;
            }
            else // Exclusive
            {
                // In Exclusive mode the tax is added on top. Example: TotalAmount 200 at 18% adds
                // 36, so sub is 200 and tax is 36.
                kotSub = rawSum;
                decimal totalComputedTax = 0;
                foreach (var item in _cart)
                {
                    decimal itemTaxRate = item.TaxPercent > 0 ? item.TaxPercent : globalCartTaxRate;
                    if (itemTaxRate > 0)
                    {
                        totalComputedTax += item.TotalAmount * (itemTaxRate / 100m);
                    }
                }
                kotTax = totalComputedTax;
            }

            decimal discount = 0;
            if (TxtDiscount != null)
            {
                // Non-numeric discount text parses as 0, which ignores the discount instead of
                // failing.
                decimal.TryParse(TxtDiscount.Text, out discount);
            }

            // Only Exclusive mode adds the tax to the net, since Inclusive and None already count
            // it in rawSum. The result is clamped at zero, so a discount of 500 on 300 gives 0,
            // never a negative amount.
            decimal net = Math.Max(0, (selectedMode == "Exclusive" ? (kotSub + kotTax) : rawSum) - discount);
            return (kotSub, kotTax, net);
        }

        private void CmbTaxRate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateTotals();
        }

        private void CmbTaxRate_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateTotals();
        }

        private void UpdateTotals()
        {
            // Change handlers can fire during InitializeComponent while later named elements are
            // still null. Returning early avoids a NullReferenceException then.
            if (TxtSubTotal == null || TxtNetPayable == null || TxtDiscount == null || TxtTaxAmount == null) return;

            var totals = CalculateCartTotals();
            decimal kotSub = totals.Sub;
            decimal kotTax = totals.Tax;
            decimal net = totals.Net;

            TxtSubTotal.Text = $"₹{kotSub:N2}";
            TxtTaxAmount.Text = $"₹{kotTax:N2}";
            TxtNetPayable.Text = $"₹{net:N2}";
        }

        private void Category_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string cat)
            {
                // Buttons are restyled in place, not rebuilt, so the Click handlers stay attached.
                // The product grid is then redrawn under the new filter.
                _selectedCategory = cat;
                if (CategoriesPanel != null)
                {
                    foreach (var child in CategoriesPanel.Children.OfType<Button>())
                    {
                        child.Style = child.Tag?.ToString() == _selectedCategory
                            ? (Style)FindResource("PrimaryButton")
                            : (Style)FindResource("GhostButton");
                    }
                }
                RenderProducts();
            }
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            RenderProducts();
        }

        private void BtnResetMenu_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the search box raises TxtSearch_TextChanged, which renders once. The call
            // at the end renders again after the category reset.
            TxtSearch.Clear();
            _selectedCategory = "All";
            if (CategoriesPanel != null)
            {
                foreach (var child in CategoriesPanel.Children.OfType<Button>())
                {
                    child.Style = child.Tag?.ToString() == "All"
                        ? (Style)FindResource("PrimaryButton")
                        : (Style)FindResource("GhostButton");
                }
            }
            RenderProducts();
        }

        private void BtnClearCart_Click(object sender, RoutedEventArgs e)
        {
            _cart.Clear();
            RefreshCart();
        }

        private void BtnPlus_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is CartItem item)
            {
                item.Qty += 1;
                RefreshCart();
            }
        }

        private void BtnMinus_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is CartItem item)
            {
                // Going down from a quantity of 1 removes the line, so no zero-quantity lines
                // remain in the cart.
                item.Qty -= 1;
                if (item.Qty <= 0)
                {
                    _cart.Remove(item);
                }
                RefreshCart();
            }
        }

        private void BtnRemoveItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is CartItem item)
            {
                _cart.Remove(item);
                RefreshCart();
            }
        }

        private void TxtDiscount_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateTotals();
        }

        private void ChkChargeToRoom_Checked(object sender, RoutedEventArgs e)
        {
            // The room/guest panel and the walk-in panel are shown one at a time, following the
            // charge-to-room checkbox.
            SpRoomGuest.Visibility = Visibility.Visible;
            SpWalkIn.Visibility = Visibility.Collapsed;
        }

        private void ChkChargeToRoom_Unchecked(object sender, RoutedEventArgs e)
        {
            SpRoomGuest.Visibility = Visibility.Collapsed;
            SpWalkIn.Visibility = Visibility.Visible;
        }

        private void CmbPayMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbDepositAccount == null || CmbPayMode == null) return;

            var selectedMode = (CmbPayMode.SelectedItem as ComboBoxItem)?.Content?.ToString();
            // "Cash" selects the account named "Cash", and any other mode selects the one named
            // "Bank Account". If the matching account is missing, the deposit selection is left as
            // it is.
            if (selectedMode == "Cash")
            {
                var cashAcc = _cashBankAccounts.FirstOrDefault(a => a.AccountName == "Cash");
                if (cashAcc != null) CmbDepositAccount.SelectedValue = cashAcc.Id;
            }
            else
            {
                var bankAcc = _cashBankAccounts.FirstOrDefault(a => a.AccountName == "Bank Account");
                if (bankAcc != null) CmbDepositAccount.SelectedValue = bankAcc.Id;
            }
        }

        private void BtnCompleteOrder_Click(object sender, RoutedEventArgs e)
        {
            // An empty cart is rejected before any invoice is built.
            if (!_cart.Any())
            {
                MessageBox.Show("Please add items to the cart first.", "Empty Cart", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int? bookingId = null;
            if (ChkChargeToRoom.IsChecked == true)
            {
                if (CmbRoomBooking.SelectedValue == null)
                {
                    MessageBox.Show("Please select the Room / Guest to charge.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Safe to unbox to int because SelectedValuePath points at the projected Id
                // property.
                bookingId = (int)CmbRoomBooking.SelectedValue;
            }

            // Calculate invoice totals
            string selectedMode = (CmbTaxMode?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Exclusive";

            // The totals come from the same method that fills the on-screen totals, so the saved
            // invoice matches what the cashier sees.
            var totals = CalculateCartTotals();
            decimal subTotal = totals.Sub;
            decimal taxAmount = totals.Tax;
            decimal netAmount = totals.Net;

            decimal discount = 0;
            // The discount is parsed again only to store it. An unparseable value is stored as 0,
            // consistent with the totals above.
            decimal.TryParse(TxtDiscount.Text, out discount);

            // Create Invoice Items list mapping cart entries to InvoiceItem
            var invoiceItems = _cart.Select(item => new InvoiceItem
            {
                Description = item.TaxPercent > 0 ? $"{item.ProductName} (Tax {item.TaxPercent:G}%)" : item.ProductName,
                Qty = item.Qty,
                Rate = item.Price,
                Amount = item.TotalAmount
            }).ToList();

            // The invoice keeps the tax mode beside the amounts, so its SubTotal and TaxAmount can
            // be read the way they were computed.
            var invoice = new Invoice
            {
                BookingId = bookingId, // Will be null for walk-in, or booking-id for room charge!
                SubTotal = subTotal,
                TaxAmount = taxAmount,
                TaxMode = selectedMode,
                DiscountAmount = discount,
                NetAmount = netAmount,
                Items = invoiceItems
            };

            // Payment mode handling
            if (bookingId != null)
            {
                // A room charge records nothing as paid. The whole net stays as BalanceDue against
                // the booking.
                invoice.PaidAmount = 0;
                invoice.BalanceDue = netAmount;
                // No payment record is made for a room charge; the amount stays due.
            }
            else
            {
                // A walk-in is settled in full at once. One Payment for the net amount goes to the
                // selected deposit account, or to a null account when none is selected.
                invoice.PaidAmount = netAmount;
                invoice.BalanceDue = 0;
                string payMode = (CmbPayMode.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Cash";
                int? depositAccId = (int?)CmbDepositAccount.SelectedValue;

                invoice.Payments.Add(new Payment
                {
                    Amount = netAmount,
                    PaymentMode = payMode,
                    AccountId = depositAccId,
                    PaymentDate = DateTime.Now
                });
            }

            try
            {
                // The save happens before printing and before the state is cleared, so a failed
                // save leaves the cart in place to retry. InvoiceNo is read only after this call.
                _invoiceService.SavePOSInvoice(invoice);

                // Print Thermal KOT / Bill automatically if setting is enabled
                if (SettingsManager.Load().AutoPrintPosInvoice)
                {
                    // Printing is driven by the setting read at this moment, not by the one loaded
                    // at page start.
                    ThermalPrintService.PrintInvoice(invoice);
                }

                MessageBox.Show("Cafe Order completed successfully! Invoice: " + invoice.InvoiceNo, "Order Placed", MessageBoxButton.OK, MessageBoxImage.Information);

                // Clear state
                _cart.Clear();
                // These resets make the next order start as a walk-in with no discount.
                // RefreshCart then redraws the empty cart and zero totals.
                TxtDiscount.Text = "0";
                CmbRoomBooking.SelectedIndex = -1;
                ChkChargeToRoom.IsChecked = false;
                RefreshCart();
            }
            catch (Exception ex)
            {
                // Any exception from saving or printing lands here. The cart is not cleared, so
                // the order can be sent again.
                MessageBox.Show("Error completing order: " + ex.Message, "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
