/*
 * Lets the user add, rename and delete café category names, which are kept in the settings loaded
 * from SettingsManager, while keeping products in AppDbContext in step with those names. The
 * settings are reloaded and the list rebound after every successful change, and each change is
 * saved immediately. A single field, _renamingCategory, switches the shared text box and save
 * button between adding and renaming. Closing reports through DialogResult whether anything was
 * saved.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Rooms.Helpers;
using Rooms.Data;

namespace Rooms.Views.Rooms
{
    public partial class ManageCategoriesDialog : Window
    {
        /// <summary>
        /// Replaced on every LoadCategories call, so handlers always edit the most recently loaded
        /// copy.
        /// </summary>
        private AppSettings _settings;
        /// <summary>
        /// Set by any saved add, rename or delete, and returned as the dialog result on close.
        /// </summary>
        private bool _isChanged = false;
        /// <summary>
        /// Null means the panel is adding; otherwise it holds the old name of the category being
        /// renamed.
        /// </summary>
        private string _renamingCategory = null;

        public ManageCategoriesDialog()
        {
            InitializeComponent();
            LoadCategories();
        }

        private void LoadCategories()
        {
            _settings = SettingsManager.Load();
            // Binding a fresh list copy means later edits to the settings list are not shown until
            // this method runs again.
            LstCategories.ItemsSource = null;
            LstCategories.ItemsSource = _settings.CafeCategories.ToList();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string newCat = TxtNewCategory.Text.Trim();
            // Trim runs first, so input made only of spaces is rejected here as empty.
            if (string.IsNullOrEmpty(newCat))
            {
                MessageBox.Show("Category name cannot be empty.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The duplicate check ignores case, so "Drinks" is refused when "drinks" already
            // exists.
            if (_renamingCategory == null)
            {
                // ADDING MODE
                if (_settings.CafeCategories.Any(c => c.Equals(newCat, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show("This category already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _settings.CafeCategories.Add(newCat);
                SettingsManager.Save(_settings);
                _isChanged = true;
                TxtNewCategory.Clear();
                LoadCategories();
            }
            else
            {
                // RENAMING MODE
                if (!_renamingCategory.Equals(newCat, StringComparison.OrdinalIgnoreCase) && 
                    _settings.CafeCategories.Any(c => c.Equals(newCat, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show("This category already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Update database references first
                try
                {
                    // The products are updated before the settings, so a database failure returns
                    // with the category list unchanged.
                    using var db = new AppDbContext();
                    var affected = db.CafeProducts.Where(p => p.Category == _renamingCategory).ToList();
                    foreach (var item in affected)
                    {
                        item.Category = newCat;
                    }
                    db.SaveChanges();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to update products under this category in the database: {ex.Message}", "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Update settings list
                int index = _settings.CafeCategories.IndexOf(_renamingCategory);
                // If the old name is no longer in the reloaded list, the new name is appended
                // instead of replacing an entry.
                if (index >= 0)
                {
                    _settings.CafeCategories[index] = newCat;
                }
                else
                {
                    _settings.CafeCategories.Add(newCat);
                }

                SettingsManager.Save(_settings);
                _isChanged = true;
                // Rename mode is left before reloading, so the panel is back in add mode when the
                // list refreshes.
                ExitRenameMode();
                LoadCategories();
                MessageBox.Show("Category renamed successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnRename_Click(object sender, RoutedEventArgs e)
        {
            // Fails when nothing is selected, because SelectedItem is then null.
            if (LstCategories.SelectedItem is not string selected)
            {
                MessageBox.Show("Please select a category to rename.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _renamingCategory = selected;
            TxtPanelTitle.Text = "✏️ Rename Category";
            TxtNewCategory.Text = selected;
            BtnSave.Content = "Update Category";
            BtnCancelRename.Visibility = Visibility.Visible;
            TxtNewCategory.Focus();
            TxtNewCategory.SelectAll();
        }

        private void BtnCancelRename_Click(object sender, RoutedEventArgs e)
        {
            ExitRenameMode();
        }

        private void ExitRenameMode()
        {
            _renamingCategory = null;
            TxtPanelTitle.Text = "➕ Add New";
            TxtNewCategory.Clear();
            BtnSave.Content = "Add Category";
            BtnCancelRename.Visibility = Visibility.Collapsed;
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Deleting while renaming could remove the entry being renamed, so a later save would
            // find it missing and append the new name.
            if (_renamingCategory != null)
            {
                MessageBox.Show("Cannot delete categories while in renaming mode. Please save or cancel rename first.", "Action Disabled", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (LstCategories.SelectedItem is not string selected)
            {
                MessageBox.Show("Please select a category to delete.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Check if any products use this category
            try
            {
                using var db = new AppDbContext();
                // Only the wording of the confirmation depends on this check; products keep their
                // category text after the deletion.
                bool isInUse = db.CafeProducts.Any(p => p.Category == selected);
                if (isInUse)
                {
                    var confirmDelete = MessageBox.Show(
                        $"Warning: Category '{selected}' is currently in use by one or more products.\n" +
                        "Deleting it will leave those products with a category that no longer exists in the master list.\n\n" +
                        "Are you sure you want to delete this category?", 
                        "Confirm Delete (In Use)", 
                        MessageBoxButton.YesNo, 
                        MessageBoxImage.Warning);

                    if (confirmDelete != MessageBoxResult.Yes) return;
                }
                else
                {
                    var confirmDelete = MessageBox.Show($"Are you sure you want to delete the category '{selected}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (confirmDelete != MessageBoxResult.Yes) return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error checking product usage: {ex.Message}", "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // This runs only after a Yes answer, because every other path through the try block
            // returns.
            _settings.CafeCategories.Remove(selected);
            SettingsManager.Save(_settings);
            _isChanged = true;
            LoadCategories();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // True only if at least one change was saved while the dialog was open.
            this.DialogResult = _isChanged;
            this.Close();
        }
    }
}
