/*
 * A modal window that lists the given guests and returns the one picked. Select sets SelectedGuest
 * and DialogResult true; Cancel sets DialogResult false.
 */
using System.Windows;
using System.Collections.Generic;
using Rooms.Models;

namespace Rooms.Views.Bookings;

public partial class GuestPickerDialog : Window
{
    public Guest? SelectedGuest { get; private set; }

    public GuestPickerDialog(List<Guest> guests)
    {
        InitializeComponent();
        DgGuests.ItemsSource = guests;
    }

    private void Select_Click(object s, RoutedEventArgs e)
    {
        SelectedGuest = DgGuests.SelectedItem as Guest;
        // With no row chosen, the dialog stays open.
        if (SelectedGuest == null) return;
        DialogResult = true;
    }

    private void Cancel_Click(object s, RoutedEventArgs e)
        => DialogResult = false;
}
