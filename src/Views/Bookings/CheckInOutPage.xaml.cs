/*
 * Splits the active bookings from the booking service into two grids, those with status "Booked"
 * and those "CheckedIn", and keeps the selected row of each in a field that the detail panels and
 * buttons read. Check-in and check-out each ask for confirmation, call the service, then reload
 * both grids. After a check-out the user can generate an invoice, which reuses the invoice handler
 * while that field still points at the booking. The ID proof button opens the guest's stored file
 * through the shell.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Rooms.Models;
using Rooms.Services;
using Rooms.Views.Invoices;

namespace Rooms.Views.Bookings;

public partial class CheckInOutPage : Page
{
    private readonly BookingService _service = new();
    private readonly InvoiceService _invoiceService = new();
    /// <summary>
    /// Set only by the grid selection handlers. Each action returns early when its field is null.
    /// </summary>
    private Booking? _selectedBooked;
    private Booking? _selectedCheckedIn;

    public CheckInOutPage()
    {
        InitializeComponent();
        // The main window keeps this page for the session, so the lists are reloaded each time
        // it is shown.
        Loaded += (s, e) => LoadData();
    }

    private void LoadData()
    {
        // One fetch is split by status; an active booking with any other status appears in neither
        // grid.
        var active = _service.GetActiveBookings();
        DgBooked.ItemsSource = active.Where(b => b.Status == "Booked").ToList();
        DgCheckedIn.ItemsSource = active.Where(b => b.Status == "CheckedIn").ToList();
    }

    private void DgBooked_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection gives null here, which collapses the check-in panel.
        _selectedBooked = DgBooked.SelectedItem as Booking;
        if (_selectedBooked != null)
        {
            CheckInDetails.Visibility = Visibility.Visible;
            TxtCIGuest.Text = $"Guest: {_selectedBooked.Guest?.Name} | Mobile: {_selectedBooked.Guest?.Mobile}";
            TxtCIRoom.Text = $"Room {_selectedBooked.Room?.RoomNumber} ({_selectedBooked.Room?.RoomType}) | Check-In: {_selectedBooked.CheckIn:dd-MMM-yyyy}";
            TxtCIProof.Text = $"ID Proof: {_selectedBooked.Guest?.IdProofType} - {_selectedBooked.Guest?.IdProofNumber}";
        }
        else CheckInDetails.Visibility = Visibility.Collapsed;
    }

    private void DgCheckedIn_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Same pattern as the Booked grid, feeding the check-out panel and both the check-out and
        // invoice actions.
        _selectedCheckedIn = DgCheckedIn.SelectedItem as Booking;
        if (_selectedCheckedIn != null)
        {
            CheckOutDetails.Visibility = Visibility.Visible;
            TxtCOGuest.Text = $"Guest: {_selectedCheckedIn.Guest?.Name} | Mobile: {_selectedCheckedIn.Guest?.Mobile}";
            TxtCORoom.Text = $"Room {_selectedCheckedIn.Room?.RoomNumber} | Checked in: {_selectedCheckedIn.ActualCheckIn:dd-MMM-yyyy HH:mm}";
        }
        else CheckOutDetails.Visibility = Visibility.Collapsed;
    }

    private void BtnCheckIn_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedBooked == null) return;
        var confirm = MessageBox.Show($"Confirm check-in for {_selectedBooked.Guest?.Name}?",
            "Check-In", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm == MessageBoxResult.Yes)
        {
            // After this call, LoadData files the booking under whatever status the service now
            // reports, which moves it between the grids.
            _service.CheckIn(_selectedBooked.Id);
            MessageBox.Show("Check-in completed successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            LoadData();
        }
    }

    private void BtnViewProof_Click(object sender, RoutedEventArgs e)
    {
        // Reads the guest of the Booked-grid selection. A null path gives an information box
        // instead of trying to open anything.
        if (_selectedBooked?.Guest?.IdProofPath != null)
        {
            var absolutePath = Helpers.FileHelper.GetAbsolutePath(_selectedBooked.Guest.IdProofPath);
            // Checking for the file first gives a clear warning instead of a failure from
            // Process.Start.
            if (File.Exists(absolutePath))
            {
                try
                {
                    // UseShellExecute set to true lets the operating system open the document with
                    // its associated program; starting a non-executable file without it fails.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = absolutePath, UseShellExecute = true });
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "View Proof", MessageBoxButton.OK, MessageBoxImage.Warning); }
            }
            else
            {
                MessageBox.Show("Proof file not found.", "View Proof", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        else
        {
            MessageBox.Show("No proof document uploaded for this guest.", "View Proof", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void BtnCheckOut_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedCheckedIn == null) return;
        var confirm = MessageBox.Show(
            $"Confirm check-out for {_selectedCheckedIn.Guest?.Name}?\nRoom: {_selectedCheckedIn.Room?.RoomNumber}",
            "Check-Out", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm == MessageBoxResult.Yes)
        {
            _service.CheckOut(_selectedCheckedIn.Id);
            // Checking out does not create an invoice by itself; staff are offered it here, while
            // the booking is still selected, before the reload drops it from the grid.
            if (MessageBox.Show("Check-out completed. Generate the invoice now?", "Success", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                BtnInvoice_Click(sender, e);
            // Runs after the optional invoice step, so the checked-out booking stays selected
            // until the invoice is created.
            LoadData();
        }
    }

    private void BtnInvoice_Click(object sender, RoutedEventArgs e)
    {
        // When this is called from check-out, the field still holds the booking that was just
        // checked out.
        if (_selectedCheckedIn == null) return;
        try
        {
            // Errors from generating the invoice or opening the dialog are shown as a message.
            // Unlike the list page, this handler does not reload afterwards.
            var invoice = _invoiceService.GenerateInvoiceFromBooking(_selectedCheckedIn.Id);
            var dialog = new InvoiceDialog(invoice.Id) { Owner = Window.GetWindow(this) };
            dialog.ShowDialog();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
