/*
 * Creates a new party hall booking or edits an existing one, depending on whether a booking is
 * passed to the constructor, which then either sets defaults or copies the booking into the form.
 * Picking a hall looks up that hall's active base rate in the database and fills the hall charges
 * box. Save checks the inputs in a fixed order, asks BookingService whether the time slot is free,
 * and then saves. A new booking is saved through the service as a guest plus a booking; an edit
 * reloads the stored row in a fresh AppDbContext and writes it back with SaveChanges.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Rooms.Data;
using Rooms.Models;
using Rooms.Services;

namespace Rooms.Views.PartyHall
{
    public partial class PartyHallFormDialog : Window
    {
        /// <summary>
        /// One service instance serves the hall list, the availability checks and, for new
        /// bookings, the guest and booking saves.
        /// </summary>
        private readonly BookingService _service = new BookingService();
        /// <summary>
        /// Null means create mode. In edit mode this object is only read from; the update is made
        /// on a copy freshly loaded in Save_Click.
        /// </summary>
        private readonly PartyHallBooking? _existingBooking;

        public PartyHallFormDialog(PartyHallBooking? existingBooking = null)
        {
            InitializeComponent();
            _existingBooking = existingBooking;

            CmbHall.ItemsSource = _service.GetHallNames();

            if (_existingBooking == null)
            {
                // A new booking defaults to one week ahead, so opening the dialog on the 3rd
                // proposes the 10th.
                DpEventDate.SelectedDate = DateTime.Today.AddDays(7);
                // Default to first item in list
                if (CmbHall.Items.Count > 0)
                {
                    CmbHall.SelectedIndex = 0;
                }
            }
            else
            {
                TxtHeaderTitle.Text = "Edit Party Hall Booking";
                Title = "Edit Party Hall Booking";
                TxtGuestName.Text = _existingBooking.Guest?.Name;
                TxtMobile.Text = _existingBooking.Guest?.Mobile;
                TxtEmail.Text = _existingBooking.Guest?.Email;
                CmbHall.Text = _existingBooking.HallName;
                CmbEventType.Text = _existingBooking.EventType;
                DpEventDate.SelectedDate = _existingBooking.EventDate;
                // The hh:mm form, such as "09:30", is what TimeSpan.TryParse in Save_Click reads
                // back unchanged.
                TxtFromTime.Text = _existingBooking.FromTime.ToString(@"hh\:mm");
                TxtToTime.Text = _existingBooking.ToTime.ToString(@"hh\:mm");
                TxtGuestCount.Text = _existingBooking.GuestCount.ToString();
                // F0 rounds away the fraction, so 12500.75 shows as 12501, and saving without
                // touching the box stores the rounded amount.
                TxtHallCharges.Text = _existingBooking.HallCharges.ToString("F0");
                // Null decoration or catering charges show as 0, and Save_Click then stores 0
                // rather than null.
                TxtDecor.Text = _existingBooking.DecorationCharges?.ToString("F0") ?? "0";
                TxtCatering.Text = _existingBooking.CateringCharges?.ToString("F0") ?? "0";
                TxtAdvance.Text = _existingBooking.AdvanceAmount.ToString("F0");
                
                // The stored pay mode must equal an item's text exactly. With no match nothing is
                // selected, and Save_Click falls back to Cash.
                foreach (System.Windows.Controls.ComboBoxItem cbItem in CmbPayMode.Items)
                {
                    if (cbItem.Content.ToString() == _existingBooking.AdvancePaymentMode)
                    {
                        cbItem.IsSelected = true;
                        break;
                    }
                }
                TxtRemarks.Text = _existingBooking.Remarks;
            }
        }

        private void CmbHall_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The handler can run while the XAML is still loading, before these named controls are
            // assigned, so it exits early.
            if (CmbHall == null || TxtHallCharges == null) return;

            // Deferred until the current selection change has finished, so SelectedItem and the
            // fallback Text both show the new choice.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The selected list entry wins; the combo's text is used only when nothing is
                // selected.
                string hallName = CmbHall.SelectedItem?.ToString() ?? CmbHall.Text;
                if (!string.IsNullOrEmpty(hallName))
                {
                    // Each selection opens its own short-lived context, disposed when the lambda
                    // ends.
                    using var db = new AppDbContext();
                    // The match ignores case and surrounding spaces and looks only at active
                    // halls. An unknown or inactive name, or the edited booking's own hall, leaves
                    // the charges box as it was.
                    var hallConfig = db.PartyHalls.FirstOrDefault(h => h.Name.ToLower() == hallName.Trim().ToLower() && h.IsActive);
                    if (hallConfig != null && !string.Equals(hallName.Trim(), _existingBooking?.HallName?.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        TxtHallCharges.Text = hallConfig.BaseRate.ToString("F0");
                    }
                }
            }));
        }

        /// <summary>
        /// Each check shows a warning and returns on its first failure, leaving the dialog open
        /// with the user's input intact.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtGuestName.Text))
            {
                MessageBox.Show("Guest name is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (DpEventDate.SelectedDate == null)
            {
                MessageBox.Show("Event date is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Text that does not parse, or an amount of zero or below, is rejected; hall charges
            // are the only amount that must be given.
            if (!decimal.TryParse(TxtHallCharges.Text, out decimal hallRate) || hallRate <= 0)
            {
                MessageBox.Show("Valid hall charges are required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!TimeSpan.TryParse(TxtFromTime.Text, out TimeSpan fromTime))
            {
                MessageBox.Show("Please enter a valid Start Time (e.g., 10:00).", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!TimeSpan.TryParse(TxtToTime.Text, out TimeSpan toTime))
            {
                MessageBox.Show("Please enter a valid End Time (e.g., 12:00).", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Equal times are rejected, and a range cannot cross midnight: 22:00 to 01:00 fails
            // here.
            if (fromTime >= toTime)
            {
                MessageBox.Show("Start Time must be earlier than End Time.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The trimmed name is used both for the availability check and as the stored HallName.
            string hallName = CmbHall.Text.Trim();
            if (string.IsNullOrEmpty(hallName))
            {
                MessageBox.Show("Please select or enter a Hall Name.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DateTime eventDate = DpEventDate.SelectedDate.Value;

            // Only the edit branch uses this context; the create branch saves through the service.
            using var db = new AppDbContext();

            if (_existingBooking == null)
            {
                // Overlap conflict check
                if (!_service.IsHallTimeSlotAvailable(hallName, eventDate, fromTime, toTime))
                {
                    MessageBox.Show(
                        $"Conflict: The hall '{hallName}' is already booked or overlaps with another booking on {eventDate:dd-MMM-yyyy} between {fromTime:hh\\:mm} and {toTime:hh\\:mm}.\n\nPlease check Hall Availability first.",
                        "Booking Conflict",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // 1. Save Guest
                var guest = new Guest
                {
                    Name = TxtGuestName.Text.Trim(),
                    Mobile = TxtMobile.Text.Trim(),
                    Email = TxtEmail.Text.Trim()
                };
                // No existing guest is looked up here. The guest returned by SaveGuest supplies
                // the Id that links the booking to it.
                guest = _service.SaveGuest(guest);

                // 2. Save PartyHallBooking
                var phb = new PartyHallBooking
                {
                    GuestId = guest.Id,
                    HallName = hallName,
                    EventType = string.IsNullOrWhiteSpace(CmbEventType.Text) ? "Other" : CmbEventType.Text.Trim(),
                    EventDate = eventDate,
                    FromTime = fromTime,
                    ToTime = toTime,
                    GuestCount = int.TryParse(TxtGuestCount.Text, out var gCount) ? gCount : 50,
                    HallCharges = hallRate,
                    DecorationCharges = decimal.TryParse(TxtDecor.Text, out var dec) ? dec : 0m,
                    CateringCharges = decimal.TryParse(TxtCatering.Text, out var cat) ? cat : 0m,
                    AdvanceAmount = decimal.TryParse(TxtAdvance.Text, out var adv) ? adv : 0m,
                    AdvancePaymentMode = (CmbPayMode.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Cash",
                    Remarks = TxtRemarks.Text
                };

                // The success message reads phb.BookingNo only after this call has returned.
                _service.CreateHallBooking(phb);

                MessageBox.Show($"Hall booking saved successfully!\nBooking No: {phb.BookingNo}",
                    "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // Overlap check (excluding self)
                if (!_service.IsHallTimeSlotAvailable(hallName, eventDate, fromTime, toTime, _existingBooking.Id))
                {
                    MessageBox.Show(
                        $"Conflict: The hall '{hallName}' is already booked or overlaps with another booking on {eventDate:dd-MMM-yyyy} between {fromTime:hh\\:mm} and {toTime:hh\\:mm}.",
                        "Booking Conflict",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // Loading the row and its Guest in this context lets one SaveChanges write both
                // the booking and guest changes.
                var existing = db.PartyHallBookings.Include(b => b.Guest).FirstOrDefault(b => b.Id == _existingBooking.Id);
                if (existing != null)
                {
                    // A booking with no guest still gets its booking fields updated; the typed
                    // guest details are then dropped.
                    if (existing.Guest != null)
                    {
                        existing.Guest.Name = TxtGuestName.Text.Trim();
                        existing.Guest.Mobile = TxtMobile.Text.Trim();
                        existing.Guest.Email = TxtEmail.Text.Trim();
                    }

                    existing.HallName = hallName;
                    existing.EventType = string.IsNullOrWhiteSpace(CmbEventType.Text) ? "Other" : CmbEventType.Text.Trim();
                    existing.EventDate = eventDate;
                    existing.FromTime = fromTime;
                    existing.ToTime = toTime;
                    // Blank or non-numeric input gives the same defaults as in create mode: 50
                    // guests and zero for the optional amounts.
                    existing.GuestCount = int.TryParse(TxtGuestCount.Text, out var gCount) ? gCount : 50;
                    existing.HallCharges = hallRate;
                    existing.DecorationCharges = decimal.TryParse(TxtDecor.Text, out var dec) ? dec : 0m;
                    existing.CateringCharges = decimal.TryParse(TxtCatering.Text, out var cat) ? cat : 0m;
                    existing.AdvanceAmount = decimal.TryParse(TxtAdvance.Text, out var adv) ? adv : 0m;
                    // With no pay mode selected, the update stores Cash, as create mode does.
                    existing.AdvancePaymentMode = (CmbPayMode.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Cash";
                    existing.Remarks = TxtRemarks.Text;
                    
                    db.SaveChanges();

                    MessageBox.Show("Hall booking updated successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }

            // Reached after either save path, and also when the edited row was not found, in which
            // case nothing is written.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog with no save; the caller sees false.
            DialogResult = false;
        }
    }
}
