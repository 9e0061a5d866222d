/*
 * Searches guests by text and date range and shows the chosen guest's contact details, ID details,
 * room stays and hall events. Each filter change queries the booking service again instead of
 * filtering locally. Selecting a guest fills the detail pane and both history grids, and clearing
 * the selection resets them to placeholders.
 */
using System.Windows;
using System.Windows.Controls;
using Rooms.Models;
using Rooms.Services;

namespace Rooms.Views.Bookings;

public partial class GuestHistoryPage : Page
{
    private readonly BookingService _service = new();
    /// <summary>
    /// Read by the proof button handler; null whenever no guest is selected.
    /// </summary>
    private Guest? _selectedGuest = null;

    public GuestHistoryPage()
    {
        InitializeComponent();
        LoadGuests();
    }

    private void LoadGuests()
    {
        // The null checks let this run even when a filter control is missing, passing an empty
        // term and no dates.
        var term = TxtSearch?.Text.Trim() ?? "";
        DateTime? from = DpFrom?.SelectedDate;
        DateTime? to = DpTo?.SelectedDate;

        var list = _service.SearchGuests(term, from, to);
        LbGuests.ItemsSource = list;
    }

    /// <summary>
    /// The plain EventArgs parameter lets this one handler be attached to events with different
    /// argument types.
    /// </summary>
    private void FilterChanged(object sender, EventArgs e)
    {
        LoadGuests();
    }

    private void BtnClearDates_Click(object sender, RoutedEventArgs e)
    {
        if (DpFrom != null) DpFrom.SelectedDate = null;
        if (DpTo != null) DpTo.SelectedDate = null;
        LoadGuests();
    }

    private void LbGuests_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, such as after the list is replaced, resets the pane instead of showing
        // stale details.
        _selectedGuest = LbGuests.SelectedItem as Guest;
        if (_selectedGuest == null)
        {
            ClearDetails();
            return;
        }

        TxtGuestName.Text = _selectedGuest.Name;
        TxtMobile.Text = "Mobile: " + (_selectedGuest.Mobile ?? "—");
        TxtEmail.Text = "Email: " + (_selectedGuest.Email ?? "—");
        // Only the ends are trimmed. With Address and State null and City "Pune", the text becomes
        // "Address:  Pune" with a double space.
        TxtAddress.Text = $"Address: {_selectedGuest.Address ?? ""} {_selectedGuest.City ?? ""} {_selectedGuest.State ?? ""}".Trim();
        // An address with no parts leaves just the trimmed prefix, which gets the dash.
        if (TxtAddress.Text == "Address:") TxtAddress.Text = "Address: —";

        TxtIdType.Text = "ID Type: " + (_selectedGuest.IdProofType ?? "—");
        TxtIdNo.Text = "ID Number: " + (_selectedGuest.IdProofNumber ?? "—");

        // Matches the guard in BtnViewProof_Click, so the button is enabled only when there is a
        // path to open.
        BtnViewProof.IsEnabled = !string.IsNullOrEmpty(_selectedGuest.IdProofPath);

        // Both histories are fetched by guest id each time the selection changes.
        DgStays.ItemsSource = _service.GetGuestStayHistory(_selectedGuest.Id);
        DgEvents.ItemsSource = _service.GetGuestHallHistory(_selectedGuest.Id);
    }

    private void ClearDetails()
    {
        TxtGuestName.Text = "Select a Guest";
        TxtMobile.Text = "Mobile: —";
        TxtEmail.Text = "Email: —";
        TxtAddress.Text = "Address: —";
        TxtIdType.Text = "ID Type: —";
        TxtIdNo.Text = "ID Number: —";
        BtnViewProof.IsEnabled = false;

        DgStays.ItemsSource = null;
        DgEvents.ItemsSource = null;
    }

    private void BtnViewProof_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedGuest == null || string.IsNullOrEmpty(_selectedGuest.IdProofPath)) return;

        // The stored path goes through FileHelper before use, and the message below shows the
        // resolved path.
        var absolutePath = Helpers.FileHelper.GetAbsolutePath(_selectedGuest.IdProofPath);

        if (System.IO.File.Exists(absolutePath))
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = absolutePath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open document: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        else
        {
            MessageBox.Show("Document file not found at path:\n" + absolutePath, "File Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
