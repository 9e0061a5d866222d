/*
 * Shows bookings in a grid, keeping the full list from the booking service in memory and narrowing
 * it locally by search text, status and check-in date range. Actions that can change data (a new
 * booking, an accepted view dialog, invoice generation, cancellation) reload from the service and
 * then reapply the current filters, so the grid shows fresh data with the filters kept. Refresh
 * clears the filters before it reloads. Cancelling a booking goes through a status check, an
 * optional reason prompt and a yes/no confirmation before the service is called.
 */
using System.Windows;
using System.Windows.Controls;
using Rooms.Models;
using Rooms.Services;
using Rooms.Views.Invoices;

namespace Rooms.Views.Bookings;

public partial class BookingListPage : Page
{
    private readonly BookingService _service = new();
    private readonly InvoiceService _invoiceService = new();
    /// <summary>
    /// Unfiltered result of the last load. ApplyFilter only reads this list, so Search narrows the
    /// grid without querying the service again.
    /// </summary>
    private List<Booking> _allBookings = new();

    public BookingListPage()
    {
        InitializeComponent();
        // Runs after InitializeComponent so that the filter controls ApplyFilter reads already
        // exist.
        LoadBookings();
    }

    private void LoadBookings()
    {
        _allBookings = _service.GetAllBookings();
        ApplyFilter();
    }

    private void BtnNew_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new BookingFormDialog(null) { Owner = Window.GetWindow(this) };
        // Reloads only when the dialog returns true; closing or cancelling it leaves the grid as
        // it was.
        if (dialog.ShowDialog() == true) LoadBookings();
    }

    private void BtnSearch_Click(object sender, RoutedEventArgs e) => ApplyFilter();

    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        // The filter controls are reset before the reload, so the ApplyFilter call inside
        // LoadBookings sees the cleared values.
        TxtSearch.Text = "";
        CmbStatus.SelectedIndex = 0;
        if (DpFrom != null) DpFrom.SelectedDate = null;
        if (DpTo != null) DpTo.SelectedDate = null;
        LoadBookings();
    }

    private void ApplyFilter()
    {
        // Both the term and the compared fields are lower-cased, so matching ignores case: "smi"
        // matches a guest named "Smith" or any booking number containing "smi".
        var search = TxtSearch.Text.ToLower();
        // Uses the displayed text of the selected ComboBoxItem. It is null when nothing is
        // selected or the item is not a ComboBoxItem.
        var status = (CmbStatus.SelectedItem as ComboBoxItem)?.Content?.ToString();

        var filtered = _allBookings.AsEnumerable();
        if (!string.IsNullOrEmpty(search))
            filtered = filtered.Where(b =>
                (b.Guest?.Name.ToLower().Contains(search) ?? false) ||
                b.BookingNo.ToLower().Contains(search));

        // Any status text other than "All Status" must equal Booking.Status exactly.
        if (status != "All Status")
            filtered = filtered.Where(b => b.Status == status);

        // Both bounds compare dates only and include the bound itself. With From and To set to the
        // same day, only bookings checking in on that day are kept, whatever the time.
        if (DpFrom?.SelectedDate is DateTime fromDate)
            filtered = filtered.Where(b => b.CheckIn.Date >= fromDate.Date);

        if (DpTo?.SelectedDate is DateTime toDate)
            filtered = filtered.Where(b => b.CheckIn.Date <= toDate.Date);

        // ToList runs the deferred Where chain once, so the grid gets a fixed list.
        DgBookings.ItemsSource = filtered.ToList();
    }

    private void BtnView_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold an int booking id; with any other Tag the click does nothing.
        if ((sender as Button)?.Tag is int id)
        {
            // Fetches the booking again by id instead of using the grid row. If no booking is
            // found, the click is ignored without a message.
            var booking = _service.GetBookingById(id);
            if (booking != null)
            {
                var dialog = new BookingFormDialog(booking) { Owner = Window.GetWindow(this) };
                if (dialog.ShowDialog() == true) LoadBookings();
            }
        }
    }

    private void BtnInvoice_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is int id)
        {
            try
            {
                // An exception from generating the invoice or showing the dialog ends in an error
                // box with no reload. On success the list reloads after the dialog closes,
                // whatever its result.
                var invoice = _invoiceService.GenerateInvoiceFromBooking(id);
                var dialog = new InvoiceDialog(invoice.Id) { Owner = Window.GetWindow(this) };
                dialog.ShowDialog();
                LoadBookings();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not int id) return;

        var booking = _service.GetBookingById(id);
        if (booking == null) return;

        // Check if cancellable
        if (booking.Status != "Booked")
        {
            // Only "Booked" bookings get past this point. Every other status maps to a warning
            // text, and unknown statuses quote the value.
            var reason = booking.Status switch
            {
                "CheckedIn" => "Guest is currently checked-in. Please do Check-Out first.",
                "CheckedOut" => "Booking is already completed (checked out). Cannot cancel.",
                "Cancelled" => "This booking is already cancelled.",
                _ => $"Status '{booking.Status}' cannot be cancelled."
            };
            MessageBox.Show(reason, "Cannot Cancel", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Show cancellation reason dialog
        var cancelReason = Helpers.InputDialog.Show(
            $"Booking: {booking.BookingNo}\nGuest: {booking.Guest?.Name}\nRoom: {booking.Room?.RoomNumber}\n\nEnter cancellation reason (optional):",
            "Cancel Booking",
            "",
            Window.GetWindow(this));

        // The reason is optional, so an empty string still goes on; only a null result stops.
        if (cancelReason == null) return; // User cancelled

        var confirm = MessageBox.Show(
            $"Are you sure you want to cancel booking {booking.BookingNo}?\n\n" +
            $"This will:\n• Mark the booking as Cancelled\n• Free up the room\n• Mark any unpaid invoices as Cancelled",
            "Confirm Cancellation",
            MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes) return;

        var result = _service.CancelBooking(id, cancelReason);

        if (result.Success)
        {
            // A positive RefundAmount switches the icon to a warning, while the text comes from
            // the service result.
            MessageBox.Show(result.Message, "Booking Cancelled", MessageBoxButton.OK,
                result.RefundAmount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        else
        {
            MessageBox.Show(result.Message, "Cannot Cancel", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // Reloads after both success and failure, so the grid shows whatever state the service
        // left.
        LoadBookings();
    }

    private void DgBookings_SelectionChanged(object sender, SelectionChangedEventArgs e) { }
}
