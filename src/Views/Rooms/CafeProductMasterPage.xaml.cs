/*
 * A WPF page for maintaining cafe products: it loads every product from the database into a cached
 * list, filters that list in memory by name and category for the grid, and edits one product at a
 * time in a side form that adds, updates or deletes. Grid selection sets the product being edited,
 * which decides whether Save inserts or updates; after a successful save or delete the form is
 * cleared and the list reloaded. Each database action uses its own short-lived context. The same
 * file holds a bindable sale-line row that copies price and tax from a chosen product, recomputes
 * its totals and signals each change to its owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Rooms.Data;
using Rooms.Models;
using Rooms.Helpers;

namespace Rooms.Views.Rooms
{
    public partial class CafeProductMasterPage : Page
    {
        /// <summary>
        /// Product being edited; null means the form is in add mode. Grid selection sets it,
        /// ClearForm resets it, and Save and Delete read it.
        /// </summary>
        private CafeProduct _selectedProduct;
        /// <summary>
        /// Every product from the last database load, ordered by name; ApplyFilter narrows this
        /// cache without querying again.
        /// </summary>
        private List<CafeProduct> _allProducts = new();

        /// <summary>
        /// Categories are filled first, so the first ApplyFilter finds the filter combo already on
        /// a selected entry.
        /// </summary>
        public CafeProductMasterPage()
        {
            InitializeComponent();
            LoadCategories();
            LoadProducts();
        }

        /// <summary>
        /// Rebuilds both category combos from saved settings and keeps each current choice if it
        /// still exists.
        /// </summary>
        private void LoadCategories()
        {
            var settings = SettingsManager.Load();
            
            // Detached while the list is rebuilt, because Clear and the reselection would
            // otherwise fire SelectionChanged and rerun ApplyFilter partway through.
            CmbCategoryFilter.SelectionChanged -= CmbCategoryFilter_SelectionChanged;
            // Read before Clear, which drops the selection.
            var currentFilter = CmbCategoryFilter.SelectedItem?.ToString();
            CmbCategoryFilter.Items.Clear();
            // "All" is the entry ApplyFilter treats as no category filter.
            CmbCategoryFilter.Items.Add("All");
            foreach (var cat in settings.CafeCategories)
                CmbCategoryFilter.Items.Add(cat);
            
            // If "Snacks" was selected and is still in settings it stays selected; if it was
            // removed, the filter falls back to "All".
            if (currentFilter != null && CmbCategoryFilter.Items.Contains(currentFilter))
                CmbCategoryFilter.SelectedItem = currentFilter;
            else
                CmbCategoryFilter.SelectedIndex = 0;
                
            CmbCategoryFilter.SelectionChanged += CmbCategoryFilter_SelectionChanged;

            // The form combo has no "All" entry; with no categories in settings it stays
            // unselected and Save falls back to "Beverages".
            var currentForm = CmbCategory.SelectedItem?.ToString();
            CmbCategory.Items.Clear();
            foreach (var cat in settings.CafeCategories)
                CmbCategory.Items.Add(cat);
                
            if (currentForm != null && CmbCategory.Items.Contains(currentForm))
                CmbCategory.SelectedItem = currentForm;
            else if (CmbCategory.Items.Count > 0)
                CmbCategory.SelectedIndex = 0;
        }

        /// <summary>
        /// Replaces the cache with a fresh query, then reapplies the current search and category.
        /// On failure the message is shown and the previous cache and grid stay as they were.
        /// </summary>
        private void LoadProducts()
        {
            try
            {
                using var db = new AppDbContext();
                // Sorted in the query, so every filtered view keeps name order.
                _allProducts = db.CafeProducts.OrderBy(p => p.ProductName).ToList();
                ApplyFilter();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading products: " + ex.Message, "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns early while any of the three controls is still null, which can happen if an
        /// event fires before InitializeComponent has assigned them all.
        /// </summary>
        private void ApplyFilter()
        {
            if (TxtSearch == null || CmbCategoryFilter == null || DgProducts == null) return;
            
            // Both sides are lowercased for a case-insensitive substring match, e.g. " Lat "
            // becomes "lat" and matches "Iced Latte".
            var search = TxtSearch.Text.Trim().ToLower();
            var category = CmbCategoryFilter.SelectedItem?.ToString() ?? "All";

            var filtered = _allProducts.AsEnumerable();
            if (!string.IsNullOrEmpty(search))
                filtered = filtered.Where(p => p.ProductName.ToLower().Contains(search));
            
            // Category is compared exactly, including case.
            if (category != "All")
                filtered = filtered.Where(p => p.Category == category);

            DgProducts.ItemsSource = filtered.ToList();
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }
        private void CmbCategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilter();
        }

        /// <summary>
        /// Reloads products only; the category lists are not reread.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadProducts();
        }

        /// <summary>
        /// Copies the selected product into the form and switches to edit mode; a null or
        /// non-product selection resets the form instead.
        /// </summary>
        private void DgProducts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgProducts.SelectedItem is CafeProduct selected)
            {
                _selectedProduct = selected;
                TxtProductName.Text = selected.ProductName;
                TxtPrice.Text = selected.Price.ToString("0.00");
                SetTaxPercentCombo(selected.TaxPercent);
                ChkIsAvailable.IsChecked = selected.IsAvailable;
                
                // Matched by string value against the categories loaded from settings.
                CmbCategory.SelectedItem = selected.Category;

                if (CmbProductType != null)
                {
                    // A missing product type is shown as "Both", the same default Save writes.
                    string pType = selected.ProductType ?? "Both";
                    foreach (var item in CmbProductType.Items)
                    {
                        // Product type entries are ComboBoxItems, so they are matched by their
                        // text; with no match the previous selection stays.
                        if (item is ComboBoxItem comboItem && comboItem.Content?.ToString() == pType)
                        {
                            CmbProductType.SelectedItem = comboItem;
                            break;
                        }
                    }
                }
                
                if (TxtStockQuantity != null)
                {
                    TxtStockQuantity.Text = selected.StockQuantity.ToString("G");
                }

                TxtFormTitle.Text = "Edit Product";
                BtnDelete.Visibility = Visibility.Visible;
            }
            else
            {
                ClearForm();
            }
        }

        /// <summary>
        /// Formats the value with "G" plus a percent sign, e.g. 5 becomes "5%", and selects the
        /// item with that exact text; otherwise the text is written into the combo so Save can
        /// parse it back.
        /// </summary>
        private void SetTaxPercentCombo(decimal val)
        {
            string targetStr = $"{val:G}%";
            bool matched = false;
            foreach (var item in CmbTaxPercent.Items)
            {
                if (item is ComboBoxItem comboItem && comboItem.Content?.ToString() == targetStr)
                {
                    CmbTaxPercent.SelectedItem = comboItem;
                    matched = true;
                    break;
                }
            }
            if (!matched)
            {
                CmbTaxPercent.Text = targetStr;
            }
        }

        /// <summary>
        /// Returns the form to add mode with defaults: stock "0", tax 0%, first category and
        /// product type, available checked.
        /// </summary>
        private void ClearForm()
        {
            _selectedProduct = null;
            TxtProductName.Clear();
            TxtPrice.Clear();
            if (TxtStockQuantity != null)
                TxtStockQuantity.Text = "0";
            SetTaxPercentCombo(0m);
            if (CmbCategory.Items.Count > 0)
                CmbCategory.SelectedIndex = 0;
            if (CmbProductType != null)
                CmbProductType.SelectedIndex = 0;
            ChkIsAvailable.IsChecked = true;
            TxtFormTitle.Text = "Add New Product";
            BtnDelete.Visibility = Visibility.Collapsed;
            // Deselecting raises DgProducts_SelectionChanged, which calls ClearForm once more; by
            // then the grid is already deselected, so it does not recurse further.
            DgProducts.SelectedItem = null;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            ClearForm();
        }

        /// <summary>
        /// Validates the form, then inserts when no product is selected or updates the row with the
        /// selected Id; the form is cleared and the list reloaded only on success.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string name = TxtProductName.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Product Name is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Zero is accepted, negatives are refused; parsing follows the current culture.
            if (!decimal.TryParse(TxtPrice.Text.Trim(), out decimal price) || price < 0)
            {
                MessageBox.Show("Please enter a valid price.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A blank stock entry is saved as 0; an unparseable one is refused.
            decimal stockQty = 0;
            // When TxtStockQuantity is null, TryParse never runs and stockQty keeps 0. Otherwise
            // the blank check is reached only after parsing has failed.
            if (TxtStockQuantity != null && !decimal.TryParse(TxtStockQuantity.Text.Trim(), out stockQty) && TxtStockQuantity.Text.Trim() != "")
            {
                MessageBox.Show("Please enter a valid stock quantity.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The combo's text is read first so a typed rate works; "%" is stripped, e.g. "12.5%"
            // becomes "12.5".
            string taxStr = CmbTaxPercent.Text?.Replace("%", "").Trim() ?? "0";
            if (!decimal.TryParse(taxStr, out decimal taxPercent))
            {
                // Falls back to the selected item's text when the typed text does not parse.
                if (CmbTaxPercent.SelectedItem is ComboBoxItem item)
                {
                    var val = item.Content?.ToString()?.Replace("%", "").Trim() ?? "0";
                    decimal.TryParse(val, out taxPercent);
                }
            }
            // A negative rate is clamped to 0 rather than refused; an unparseable rate also ends
            // as 0, since a failed TryParse outputs 0.
            if (taxPercent < 0) taxPercent = 0;

            string category = CmbCategory.SelectedItem?.ToString() ?? "Beverages";
            string productType = (CmbProductType?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Both";
            bool isAvailable = ChkIsAvailable.IsChecked == true;

            try
            {
                // A new context per save, so the row is looked up by Id instead of reusing the
                // grid's instance, which came from the context in LoadProducts.
                using var db = new AppDbContext();
                if (_selectedProduct == null)
                {
                    var product = new CafeProduct
                    {
                        ProductName = name,
                        Category = category,
                        Price = price,
                        StockQuantity = stockQty,
                        TaxPercent = taxPercent,
                        ProductType = productType,
                        IsAvailable = isAvailable
                    };
                    db.CafeProducts.Add(product);
                }
                else
                {
                    var existing = db.CafeProducts.Find(_selectedProduct.Id);
                    // If another user deleted the row in the meantime, nothing is updated and the
                    // save is reported as failed.
                    if (existing != null)
                    {
                        existing.ProductName = name;
                        existing.Category = category;
                        existing.Price = price;
                        existing.StockQuantity = stockQty;
                        existing.TaxPercent = taxPercent;
                        existing.ProductType = productType;
                        existing.IsAvailable = isAvailable;
                        // The entity is already tracked from Find; Update marks all of its
                        // properties as modified.
                        db.CafeProducts.Update(existing);
                    }
                    else throw new InvalidOperationException("This product no longer exists.");
                }

                // Clearing and reloading come after SaveChanges, so a failed save leaves the form
                // filled for another attempt.
                db.SaveChanges();
                ClearForm();
                LoadProducts();
                MessageBox.Show("Product saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving product: " + ex.Message, "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Categories and products are reloaded only when the dialog returns true; LoadCategories
        /// keeps current choices where they still exist.
        /// </summary>
        private void BtnManageCategories_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ManageCategoriesDialog
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() == true)
            {
                LoadCategories();
                LoadProducts();
            }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedProduct == null) return;

            if (MessageBox.Show("Are you sure you want to delete '" + _selectedProduct.ProductName + "'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try
                {
                    using var db = new AppDbContext();
                    // If the row is already gone, nothing is removed, no message is shown and the
                    // form keeps its contents.
                    var existing = db.CafeProducts.Find(_selectedProduct.Id);
                    if (existing != null)
                    {
                        db.CafeProducts.Remove(existing);
                        db.SaveChanges();
                        ClearForm();
                        LoadProducts();
                        MessageBox.Show("Product deleted successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error deleting product: " + ex.Message, "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }

    /// <summary>
    /// Bindable sale line whose price and tax start from the selected product and can then be
    /// edited per line without changing the product. RowChanged lets the owner recompute overall
    /// totals whenever product, price, tax or quantity changes.
    /// </summary>
    public class GridSaleRowModel : System.ComponentModel.INotifyPropertyChanged
    {
        private int _lineNo;
        private CafeProduct? _selectedProduct;
        private decimal _price;
        private decimal _taxPercent;
        /// <summary>
        /// A new line starts with a quantity of 1.
        /// </summary>
        private double _qty = 1;

        /// <summary>
        /// Raised at the end of every recalculation, after the line's total notifications.
        /// </summary>
        public event Action? RowChanged;

        public int LineNo
        {
            get => _lineNo;
            set { _lineNo = value; OnPropertyChanged(nameof(LineNo)); }
        }

        public CafeProduct? SelectedProduct
        {
            get => _selectedProduct;
            set
            {
                _selectedProduct = value;
                // Setting null keeps the previous price and tax on the line.
                if (value != null)
                {
                    _price = value.Price;
                    _taxPercent = value.TaxPercent;
                }
                OnPropertyChanged(nameof(SelectedProduct));
                OnPropertyChanged(nameof(Price));
                OnPropertyChanged(nameof(TaxPercent));
                // The stock values are computed from SelectedProduct, so they are announced here
                // for the binding to reread.
                OnPropertyChanged(nameof(AvailableStock));
                OnPropertyChanged(nameof(StockText));
                OnPropertyChanged(nameof(StockBadgeBackground));
                OnPropertyChanged(nameof(StockBadgeForeground));
                Recalculate();
            }
        }

        /// <summary>
        /// Read from the product instance held by the row, not requeried from the database.
        /// </summary>
        public decimal AvailableStock => SelectedProduct?.StockQuantity ?? 0;
        public string StockText => SelectedProduct == null ? "-" : $"{AvailableStock:G} Pcs";

        /// <summary>
        /// Four tiers: no product, stock zero or below, stock under 10, and 10 or more; a new brush
        /// is built on each read.
        /// </summary>
        public System.Windows.Media.Brush StockBadgeBackground
        {
            get
            {
                if (SelectedProduct == null) return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F1F5F9"));
                if (AvailableStock <= 0) return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FEE2E2"));
                if (AvailableStock < 10) return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FEF3C7"));
                return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#DCFCE7"));
            }
        }

        /// <summary>
        /// Uses the same tiers and thresholds as StockBadgeBackground.
        /// </summary>
        public System.Windows.Media.Brush StockBadgeForeground
        {
            get
            {
                if (SelectedProduct == null) return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#64748B"));
                if (AvailableStock <= 0) return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#B91C1C"));
                if (AvailableStock < 10) return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#B45309"));
                return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#15803D"));
            }
        }

        public decimal Price
        {
            get => _price;
            set { _price = value; OnPropertyChanged(nameof(Price)); Recalculate(); }
        }

        public decimal TaxPercent
        {
            get => _taxPercent;
            set { _taxPercent = value; OnPropertyChanged(nameof(TaxPercent)); Recalculate(); }
        }

        public double Qty
        {
            get => _qty;
            set { _qty = value; OnPropertyChanged(nameof(Qty)); Recalculate(); }
        }

        /// <summary>
        /// Qty is a double and is cast to decimal; no rounding is applied. E.g. qty 2, price 45.50,
        /// tax 5 gives subtotal 91.00, tax 4.55 and total 95.55.
        /// </summary>
        public decimal LineSubTotal => (decimal)Qty * Price;
        public decimal LineTaxAmount => LineSubTotal * (TaxPercent / 100m);
        public decimal LineTotalAmount => LineSubTotal + LineTaxAmount;

        /// <summary>
        /// The totals have no setters, so their change notifications are raised here on every input
        /// change.
        /// </summary>
        private void Recalculate()
        {
            OnPropertyChanged(nameof(LineSubTotal));
            OnPropertyChanged(nameof(LineTaxAmount));
            OnPropertyChanged(nameof(LineTotalAmount));
            RowChanged?.Invoke();
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the caller's name if none is passed; every call in this class
        /// passes one explicitly.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
        }
    }
}
