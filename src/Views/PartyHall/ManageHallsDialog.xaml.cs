/*
 * Lists, adds and edits party halls in a single dialog. LoadHalls reads every hall, ordered by
 * name, into the grid through a short-lived AppDbContext. Selecting a row copies it into the form
 * and stores it in _selectedHall, which switches saving from insert to update. Saving validates
 * the inputs, rejects names that already exist regardless of case, writes through a fresh context,
 * then resets the form and reloads the grid.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Rooms.Data;
using Rooms.Models;
using Rooms.Services;

namespace Rooms.Views.PartyHall
{
    public partial class ManageHallsDialog : Window
    {
        private readonly BookingService _bookingService = new BookingService();
        /// <summary>
        /// Null means the form is adding a new hall. When set, it holds a row read by a context
        /// that is already disposed, so only its Id is used to reload the hall for updating.
        /// </summary>
        private global::Rooms.Models.PartyHall? _selectedHall = null;

        public ManageHallsDialog()
        {
            InitializeComponent();
            LoadHalls();
        }

        private void LoadHalls()
        {
            // The list is built before the context is disposed, so the grid holds plain objects
            // with no open connection.
            using var db = new AppDbContext();
            DgHalls.ItemsSource = db.PartyHalls
                                    .OrderBy(h => h.Name)
                                    .ToList();
        }

        private void DgHalls_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection, or selecting anything that is not a hall, puts the form back
            // into add mode.
            if (DgHalls.SelectedItem is global::Rooms.Models.PartyHall hall)
            {
                _selectedHall = hall;
                TxtFormHeader.Text = "Edit Hall";
                TxtName.Text = hall.Name;
                TxtCapacity.Text = hall.Capacity.ToString();
                TxtBaseRate.Text = hall.BaseRate.ToString("F2");
                ChkIsActive.IsChecked = hall.IsActive;
            }
            else
            {
                ResetForm();
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try {
            var name = TxtName.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Hall Name is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A capacity of zero is accepted; text and negative numbers are rejected.
            if (!int.TryParse(TxtCapacity.Text, out int cap) || cap < 0)
            {
                MessageBox.Show("Please enter a valid capacity count.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Strips the rupee sign and commas, then parses with the invariant culture, so
            // "₹1,500.50" becomes 1500.50.
            if (!decimal.TryParse(TxtBaseRate.Text.Replace("₹", "").Replace(",", "").Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal baseRate) || baseRate < 0)
            {
                MessageBox.Show("Please enter a valid base rate amount.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            using var db = new AppDbContext();
            if (_selectedHall == null)
            {
                // Check duplicates
                if (db.PartyHalls.Any(h => h.Name.ToLower() == name.ToLower()))
                {
                    MessageBox.Show("A hall with this name already exists.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var newHall = new global::Rooms.Models.PartyHall
                {
                    Name = name,
                    Capacity = cap,
                    BaseRate = baseRate,
                    IsActive = ChkIsActive.IsChecked ?? true
                };
                db.PartyHalls.Add(newHall);
            }
            else
            {
                // Check duplicates excluding self
                if (db.PartyHalls.Any(h => h.Name.ToLower() == name.ToLower() && h.Id != _selectedHall.Id))
                {
                    MessageBox.Show("A hall with this name already exists.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Reloads the hall by Id in this context so the changes are tracked. If the row is
                // gone, nothing is changed and saving still reports success.
                var hall = db.PartyHalls.Find(_selectedHall.Id);
                if (hall != null)
                {
                    hall.Name = name;
                    hall.Capacity = cap;
                    hall.BaseRate = baseRate;
                    hall.IsActive = ChkIsActive.IsChecked ?? true;
                }
            }

            db.SaveChanges();
            MessageBox.Show("Hall settings saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            ResetForm();
            LoadHalls();
            }
            catch (System.Exception ex)
            {
                // Any failure leaves the form filled so the user can retry, and shows the inner
                // exception's message where there is one.
                MessageBox.Show(
                    "Error saving hall settings:\n" + ex.Message + "\n\nDetails: " + ex.InnerException?.Message,
                    "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the grid selection also raises SelectionChanged, which resets the form as
            // well.
            DgHalls.SelectedItem = null;
            ResetForm();
        }

        private void ResetForm()
        {
            _selectedHall = null;
            TxtFormHeader.Text = "Add New Hall";
            TxtName.Clear();
            TxtCapacity.Text = "100";
            TxtBaseRate.Text = "0";
            ChkIsActive.IsChecked = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog and returns true, whether or not anything was
            // saved.
            this.DialogResult = true;
        }
    }
}
