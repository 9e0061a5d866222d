/*
 * A WPF dialog that creates a booking, or edits an existing one, across one or more rooms that
 * share a booking number. Changing the dates rebuilds the list of rooms free for that stay.
 * Ticking rooms fills the custom rate box with their combined nightly rate. The estimate shown is
 * that rate times the number of nights. On save, the guest record is written first, so its Id is
 * available. The entered total is then split across the ticked rooms in proportion to each room's
 * list rate, and one Booking row is written per room.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Rooms.Data;
using Rooms.Models;
using Rooms.Services;

using Rooms.Helpers;

namespace Rooms.Views.Bookings
{
    public partial class BookingFormDialog : Window
    {
        /// <summary>
        /// A new service instance is created for each dialog.
        /// </summary>
        private readonly BookingService _service = new BookingService();
        /// <summary>
        /// A null value means the dialog is in create mode. Otherwise it is the row being edited,
        /// and its BookingNo links any sibling rooms.
        /// </summary>
        private readonly Booking _booking;
        /// <summary>
        /// Once a guest is set here, Save edits this same object instead of creating a new Guest.
        /// </summary>
        private Guest _selectedGuest;
        /// <summary>
        /// This holds the source path picked by the user. The file is copied only when Save runs.
        /// </summary>
        private string _proofFilePath;
        /// <summary>
        /// Each call to LoadAvailableRooms replaces this with a new list, so code must read it
        /// fresh rather than keep a reference.
        /// </summary>
        private List<RoomSelectionItem> _roomItems = new List<RoomSelectionItem>();

        public BookingFormDialog(Booking? booking)
        {
            InitializeComponent();
            _booking = booking;

            DpCheckIn.SelectedDate = DateTime.Today;
            DpCheckOut.SelectedDate = DateTime.Today.AddDays(1);

            if (booking != null)
            {
                TxtTitle.Text = "Edit Booking";
                _selectedGuest = booking.Guest;
                TxtGuestName.Text = booking.Guest?.Name ?? "";
                TxtMobile.Text = booking.Guest?.Mobile ?? "";
                TxtEmail.Text = booking.Guest?.Email ?? "";
                TxtAddress.Text = booking.Guest?.Address ?? "";
                TxtCity.Text = booking.Guest?.City ?? "";
                TxtIdNo.Text = booking.Guest?.IdProofNumber ?? "";
                DpCheckIn.SelectedDate = booking.CheckIn;
                DpCheckOut.SelectedDate = booking.CheckOut;
                TxtAdults.Text = booking.Adults.ToString();
                TxtChildren.Text = booking.Children.ToString();
                TxtExtraBeds.Text = booking.ExtraBeds.ToString();
                TxtAdvance.Text = booking.AdvanceAmount.ToString();
                TxtRemarks.Text = booking.Remarks ?? "";
                // This picks the combo item whose text equals the stored payment mode. When none
                // matches, the current selection is kept.
                CmbPayMode.SelectedItem = CmbPayMode.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Content?.ToString() == booking.AdvancePaymentMode) ?? CmbPayMode.SelectedItem;
                CmbIdProof.SelectedItem = CmbIdProof.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Content?.ToString() == booking.Guest?.IdProofType) ?? CmbIdProof.SelectedItem;
                BtnSave.Content = "💾  Update Booking";
            }

            // This runs after the dates are set, so the room list matches the stay being shown.
            // When editing, the rate box then shows the stored rate of the ticked room.
            LoadAvailableRooms();
            // In create mode no room is ticked yet, so the rate box is left as LoadAvailableRooms
            // set it.
            if (booking != null) RecalculateDefaultRates();
        }

        private void LoadAvailableRooms()
        {
            // A cleared picker falls back to today and tomorrow, so the availability query always
            // gets two dates.
            var ci = DpCheckIn.SelectedDate ?? DateTime.Today;
            var co = DpCheckOut.SelectedDate ?? DateTime.Today.AddDays(1);

            var rooms = _service.GetAvailableRooms(ci, co);

            // The rooms of the booking number being edited are already taken by its own rows, so
            // the availability query leaves them out. Each one that no other booking holds for
            // these dates is fetched on its own and put first, the main room at the top, so it
            // can still be ticked.
            var bookingRoomIds = new List<int>();
            // A RoomId of zero or less skips the sibling lookup.
            if (_booking != null && _booking.RoomId > 0)
            {
                using var ctx = new AppDbContext();
                // Ordering by "is the main row" puts false before true, so the main row is handled
                // last. Because each fetched room is inserted at index 0, the main room ends up at
                // the top.
                foreach (var row in ctx.Bookings.Where(x => x.BookingNo == _booking.BookingNo).ToList().OrderBy(x => x.Id == _booking.Id))
                {
                    // The row's own Id is passed along with the room and dates.
                    if (!_service.IsRoomAvailable(row.RoomId, ci, co, row.Id)) continue;
                    bookingRoomIds.Add(row.RoomId);
                    var r = ctx.Rooms.Find(row.RoomId);
                    if (r != null && !rooms.Any(x => x.Id == r.Id)) rooms.Insert(0, r);
                }
            }

            // This rebuilds the list from scratch on every date change. Ticks made by the user are
            // lost, and the edited booking's rooms come back ticked.
            _roomItems = rooms.Select(r => new RoomSelectionItem
            {
                Room = r,
                RoomDisplay = $"Room {r.RoomNumber} - {r.RoomType} (₹{r.RatePerDay}/night)",
                IsSelected = bookingRoomIds.Contains(r.Id)
            }).ToList();
            
            // UpdateAmountDisplay runs here, but the rate box is not refilled. Callers that need
            // fresh rates call RecalculateDefaultRates after this.
            LstRooms.ItemsSource = _roomItems;
            UpdateAmountDisplay();
        }

        private void DpDate_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The room list is reloaded before the nights are recounted, so both reflect the new
            // dates.
            LoadAvailableRooms();
            UpdateNights();
        }

        private void UpdateNights()
        {
            if (DpCheckIn.SelectedDate.HasValue && DpCheckOut.SelectedDate.HasValue)
            {
                // The day difference is truncated to a whole number. For example, a stay from the
                // 12th to the 15th gives 3 nights.
                var nights = (int)(DpCheckOut.SelectedDate.Value - DpCheckIn.SelectedDate.Value).TotalDays;
                // A check-out before check-in shows 0 instead of a negative count.
                TxtNights.Text = nights >= 0 ? nights.ToString() : "0";
                UpdateAmountDisplay();
            }
        }

        /// <summary>
        /// While this is true, TxtCustomRate_TextChanged ignores text changes, so setting the rate
        /// from code does not trigger an extra recalculation.
        /// </summary>
        private bool _isInitializingCustomRate = false;

        private void LstRooms_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RecalculateDefaultRates();
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            RecalculateDefaultRates();
        }

        /// <summary>
        /// This sets the rate box to the sum of the ticked rooms' nightly rates. If nothing is
        /// ticked, it sets 0.
        /// </summary>
        private void RecalculateDefaultRates()
        {
            var selected = _roomItems.Where(ri => ri.IsSelected).ToList();
            if (selected.Count == 0)
            {
                // The flag is raised only around the text assignment. UpdateAmountDisplay is then
                // called once, explicitly.
                _isInitializingCustomRate = true;
                TxtCustomRate.Text = "0";
                _isInitializingCustomRate = false;
                UpdateAmountDisplay();
                return;
            }

            var totalRates = selected.Sum(s => s.Room.RatePerDay);
            
            _isInitializingCustomRate = true;
            // For example, suppose the stored rate is 3000, the main room's list rate is 3500, and
            // another ticked room costs 2000. The box then shows 5000. If the main room is
            // unticked or the stored rate is 0, it shows the plain list total.
            if (_booking != null && selected.Any(s => s.Room.Id == _booking.RoomId) && _booking.RoomRate > 0)
            {
                // If we are editing and main room is selected, try to preserve existing custom rate if possible
                var mainRate = _booking.RoomRate;
                var otherRooms = selected.Where(s => s.Room.Id != _booking.RoomId).Sum(s => s.Room.RatePerDay);
                // The "0.##" format drops trailing zeros and keeps at most two decimals.
                TxtCustomRate.Text = (mainRate + otherRooms).ToString("0.##");
            }
            else
            {
                TxtCustomRate.Text = totalRates.ToString("0.##");
            }
            _isInitializingCustomRate = false;
            UpdateAmountDisplay();
        }

        private void TxtCustomRate_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitializingCustomRate) return;
            UpdateAmountDisplay();
        }

        private void UpdateAmountDisplay()
        {
            // Handlers wired in XAML can fire before every named element has been assigned, so
            // this returns until the controls exist.
            if (LstRooms == null || TxtCustomRate == null || TxtTotalAmt == null) return;
            
            int nights = 1;
            // An unreadable or zero night count is treated as 1, so the estimate is never
            // multiplied by zero nights.
            if (!int.TryParse(TxtNights.Text, out nights)) nights = 1;
            if (nights < 1) nights = 1;

            decimal customRate = 0;
            if (!decimal.TryParse(TxtCustomRate.Text, out customRate)) customRate = 0;

            // For example, a rate of 2500 over 3 nights shows ₹7,500, because N0 rounds to a whole
            // number with group separators.
            TxtTotalAmt.Text = $"Est. Total: ₹{(customRate * nights):N0}";
        }

        private void BtnSearchGuest_Click(object sender, RoutedEventArgs e)
        {
            // The mobile number is searched first. The name is used only when the mobile box is
            // blank.
            var search = TxtMobile.Text.Trim();
            if (string.IsNullOrEmpty(search)) search = TxtGuestName.Text.Trim();
            if (string.IsNullOrEmpty(search)) return;

            var guests = _service.SearchGuests(search);
            // With exactly one match, the form is filled directly. With several, a picker owned by
            // this window lets the user choose. With none, a message appears and any guest picked
            // earlier stays selected.
            if (guests.Count == 1)
            {
                FillGuestDetails(guests[0]);
            }
            else if (guests.Count > 1)
            {
                var picker = new GuestPickerDialog(guests) { Owner = this };
                if (picker.ShowDialog() == true && picker.SelectedGuest != null)
                    FillGuestDetails(picker.SelectedGuest);
            }
            else
            {
                MessageBox.Show("No guest found. Please fill in the details to create a new guest.", "Search",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void FillGuestDetails(Guest g)
        {
            _selectedGuest = g;
            TxtGuestName.Text = g.Name;
            TxtMobile.Text = g.Mobile ?? "";
            TxtEmail.Text = g.Email ?? "";
            TxtAddress.Text = g.Address ?? "";
            TxtCity.Text = g.City ?? "";
            TxtIdNo.Text = g.IdProofNumber ?? "";
        }

        private void BtnUploadProof_Click(object sender, RoutedEventArgs e)
        {
            // The filter offers images and PDFs, with an All files option as well.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select ID Proof Document",
                Filter = "Image & PDF files (*.jpg;*.jpeg;*.png;*.pdf)|*.jpg;*.jpeg;*.png;*.pdf|All files (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true)
            {
                _proofFilePath = dialog.FileName;
                TxtProofFile.Text = System.IO.Path.GetFileName(_proofFilePath);
            }
        }

        /// <summary>
        /// The checks run in order, and the first failure shows a warning and returns before
        /// anything is written.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtGuestName.Text))
            {
                MessageBox.Show("Guest name is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var selectedRooms = _roomItems.Where(ri => ri.IsSelected).ToList();
            if (selectedRooms.Count == 0)
            {
                MessageBox.Show("Please select at least one room.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (DpCheckIn.SelectedDate == null || DpCheckOut.SelectedDate == null)
            {
                MessageBox.Show("Check-in and Check-out dates are required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Equal dates are rejected, so a saved stay always spans at least one night.
            if (DpCheckOut.SelectedDate <= DpCheckIn.SelectedDate)
            {
                MessageBox.Show("Check-out must be after Check-in.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Save/update guest
            var guest = _selectedGuest ?? new Guest();
            guest.Name = TxtGuestName.Text.Trim();
            guest.Mobile = TxtMobile.Text.Trim();
            guest.Email = TxtEmail.Text.Trim();
            guest.Address = TxtAddress.Text.Trim();
            guest.City = TxtCity.Text.Trim();
            // With no ID type selected, "Aadhaar" is stored.
            guest.IdProofType = (CmbIdProof.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Aadhaar";
            guest.IdProofNumber = TxtIdNo.Text.Trim();

            if (!string.IsNullOrEmpty(_proofFilePath))
            {
                // The return value of CopyFile is stored as the guest's proof path. The original
                // file path itself is not stored.
                var saved = Helpers.FileHelper.CopyFile(_proofFilePath, "GuestProofs");
                guest.IdProofPath = saved;
            }

            // The guest is reassigned from the return value of SaveGuest, so guest.Id below comes
            // from the saved record.
            guest = _service.SaveGuest(guest);

            // An edit keeps its existing booking number. A new booking gets one from the service.
            var bookingNo = _booking?.BookingNo ?? _service.GenerateBookingNo();
            
            if (_booking != null)
            {
                // Update Mode: remove ALL existing bookings for common booking number that are NOT in selectedRooms
                using var ctx = new AppDbContext();
                // These are all rows sharing the booking number, including the main one.
                var remaining = ctx.Bookings.Where(b => b.BookingNo == _booking.BookingNo).ToList();
                var selectedRoomIds = selectedRooms.Select(ri => ri.Room.Id).ToList();
                
                var bookingsToRemove = remaining.Where(eb => !selectedRoomIds.Contains(eb.RoomId)).ToList();
                foreach (var bToRemove in bookingsToRemove)
                {
                    // Invoices on a removed row are moved to the first row that is kept. If no row
                    // of this number is kept, BookingId becomes null.
                    var invoices = ctx.Invoices.Where(i => i.BookingId == bToRemove.Id).ToList();
                    if (invoices.Any())
                    {
                        var anyInMultiBooking = remaining.FirstOrDefault(b => !bookingsToRemove.Contains(b));
                        foreach (var inv in invoices)
                            inv.BookingId = anyInMultiBooking?.Id;
                    }
                    ctx.Bookings.Remove(bToRemove);
                }
                // Removals are committed before the update loop, in their own SaveChanges.
                ctx.SaveChanges();

                // Recalculate total quoted
                var totalQuotedForOld = selectedRooms.Sum(ri => ri.Room.RatePerDay);
                // If the rate box cannot be parsed, the list total is used, so each room keeps its
                // own list rate.
                decimal totalQuotedEdit = decimal.TryParse(TxtCustomRate.Text, out var cr) ? cr : totalQuotedForOld;
                decimal advanceTotalEdit = decimal.TryParse(TxtAdvance.Text, out var ad) ? ad : 0;

                // Now, loop and update or add remaining bookings
                for (int i = 0; i < selectedRooms.Count; i++)
                {
                    var ri = selectedRooms[i];
                    // A ticked room with a kept row is updated in place. A room newly ticked gets
                    // a new row under the same booking number.
                    var eb = remaining.FirstOrDefault(b => b.RoomId == ri.Room.Id && !bookingsToRemove.Contains(b));
                    
                    // Calculate proportional rate for each room
                    decimal individualRoomRate = totalQuotedForOld > 0 
                        ? (ri.Room.RatePerDay / totalQuotedForOld) * totalQuotedEdit
                        : ri.Room.RatePerDay;

                    if (eb != null)
                    {
                        eb.GuestId = guest.Id;
                        eb.CheckIn = DpCheckIn.SelectedDate.Value;
                        eb.CheckOut = DpCheckOut.SelectedDate.Value;
                        eb.Adults = int.TryParse(TxtAdults.Text, out int ba) ? ba : 1;
                        eb.Children = int.TryParse(TxtChildren.Text, out int bc) ? bc : 0;
                        eb.ExtraBeds = int.TryParse(TxtExtraBeds.Text, out int be) ? be : 0;
                        eb.AdvanceAmount = (i == 0) ? advanceTotalEdit : 0; // Put total advance on first room
                        eb.AdvancePaymentMode = (CmbPayMode.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Cash";
                        eb.Remarks = TxtRemarks.Text;
                        eb.RoomRate = individualRoomRate; 
                        eb.Status = _booking.Status; // Preserve status on edit
                        ctx.Bookings.Update(eb);
                    }
                    else
                    {
                        var newBooking = new Booking
                        {
                            BookingNo = _booking.BookingNo,
                            GuestId = guest.Id,
                            RoomId = ri.Room.Id,
                            CheckIn = DpCheckIn.SelectedDate.Value,
                            CheckOut = DpCheckOut.SelectedDate.Value,
                            Adults = int.TryParse(TxtAdults.Text, out int ba) ? ba : 1,
                            Children = int.TryParse(TxtChildren.Text, out int bc) ? bc : 0,
                            ExtraBeds = int.TryParse(TxtExtraBeds.Text, out int be) ? be : 0,
                            AdvanceAmount = (i == 0) ? advanceTotalEdit : 0,
                            AdvancePaymentMode = (CmbPayMode.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Cash",
                            Remarks = TxtRemarks.Text,
                            CreatedByUserId = SessionManager.CurrentUser?.Id,
                            Status = _booking.Status,
                            RoomRate = individualRoomRate
                        };
                        ctx.Bookings.Add(newBooking);
                    }
                }
                // All updates and additions are committed together in one SaveChanges.
                ctx.SaveChanges();
            }
            else
            {
                var totalQuoted = selectedRooms.Sum(ri => ri.Room.RatePerDay);
                // The parsing here matches the edit branch: an unreadable rate falls back to the
                // list total, and an unreadable advance falls back to 0.
                decimal quote = decimal.TryParse(TxtCustomRate.Text, out var cr) ? cr : totalQuoted;
                decimal advanceTotal = decimal.TryParse(TxtAdvance.Text, out var adv) ? adv : 0;

                for (int i = 0; i < selectedRooms.Count; i++)
                {
                    var ri = selectedRooms[i];
                    // The first room carries the whole advance, and every new row starts with
                    // status "Booked".
                    var booking = new Booking
                    {
                        BookingNo = bookingNo,
                        GuestId = guest.Id,
                        RoomId = ri.Room.Id,
                        CheckIn = DpCheckIn.SelectedDate.Value,
                        CheckOut = DpCheckOut.SelectedDate.Value,
                        Adults = int.TryParse(TxtAdults.Text, out int ba) ? ba : 1,
                        Children = int.TryParse(TxtChildren.Text, out int bc) ? bc : 0,
                        ExtraBeds = int.TryParse(TxtExtraBeds.Text, out int be) ? be : 0,
                        AdvanceAmount = (i == 0) ? advanceTotal : 0,
                        AdvancePaymentMode = (CmbPayMode.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Cash",
                        Remarks = TxtRemarks.Text,
                        CreatedByUserId = SessionManager.CurrentUser?.Id,
                        Status = "Booked"
                    };
                    // Calculate proportional rate
                    booking.RoomRate = totalQuoted > 0 ? (ri.Room.RatePerDay / totalQuoted) * quote : ri.Room.RatePerDay;
                    // Each room is saved through its own CreateBooking call, one row per ticked
                    // room.
                    _service.CreateBooking(booking);
                }
            }

            MessageBox.Show($"Booking saved successfully!\nBooking No: {bookingNo}\nRooms booked: {string.Join(", ", selectedRooms.Select(s=>s.Room.RoomNumber))}",
                "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult closes the dialog and returns true from ShowDialog.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// This is the bound item for each room checkbox in LstRooms.
        /// </summary>
        public class RoomSelectionItem : System.ComponentModel.INotifyPropertyChanged
        {
            public Room Room { get; set; }
            /// <summary>
            /// RoomDisplay and Room raise no change events, so they are meant to be set once, when
            /// the list is built.
            /// </summary>
            public string RoomDisplay { get; set; } = string.Empty;
            private bool _isSelected;
            public bool IsSelected 
            { 
                get => _isSelected; 
                // Raising PropertyChanged lets the bound checkbox update when IsSelected is set
                // from code, as LoadAvailableRooms does for the rooms of the edited booking.
                set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
            }
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
