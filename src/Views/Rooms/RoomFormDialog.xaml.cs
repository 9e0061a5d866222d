/*
 * Edits one Room, either an existing one passed in or a new one when null, and saves it through
 * BookingService. The constructor fills the fields from the room. Save_Click validates the input,
 * copies the fields back with defaults for unparsable or missing values, and closes the dialog
 * with a true result.
 */
using System.Linq;
using System.Windows;
using Rooms.Models;
using Rooms.Services;

namespace Rooms.Views.Rooms
{
    public partial class RoomFormDialog : Window
    {
        private readonly BookingService _service = new();
        /// <summary>
        /// Null means add mode; otherwise this instance is changed in place on save.
        /// </summary>
        private readonly Room? _room;

        public RoomFormDialog(Room? room)
        {
            InitializeComponent();
            _room = room;
            if (room != null)
            {
                TxtTitle.Text = "Edit Room";
                TxtRoomNo.Text = room.RoomNumber;
                // FindIndex returns -1 when no item text matches RoomType, which leaves nothing
                // selected; saving then stores "Standard".
                CmbType.SelectedIndex = ((System.Collections.Generic.List<System.Windows.Controls.ComboBoxItem>)CmbType.Items.Cast<System.Windows.Controls.ComboBoxItem>().ToList()).FindIndex(i => i.Content.ToString() == room.RoomType);
                TxtFloor.Text = room.Floor;
                TxtCapacity.Text = room.Capacity.ToString();
                TxtRate.Text = room.RatePerDay.ToString();
                TxtExtraBed.Text = room.ExtraBedRate?.ToString() ?? "";
                CmbStatus.SelectedIndex = ((System.Collections.Generic.List<System.Windows.Controls.ComboBoxItem>)CmbStatus.Items.Cast<System.Windows.Controls.ComboBoxItem>().ToList()).FindIndex(i => i.Content.ToString() == room.Status);
                TxtDesc.Text = room.Description;
            }
            else
            {
                TxtTitle.Text = "Add New Room";
                CmbType.SelectedIndex = 0;
                CmbStatus.SelectedIndex = 0;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Only the room number and rate block saving; for example, a rate of "abc" is rejected
            // here.
            if (string.IsNullOrWhiteSpace(TxtRoomNo.Text) || !decimal.TryParse(TxtRate.Text, out _))
            { MessageBox.Show("Room Number and Rate are required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            Room room = _room ?? new Room();
            room.RoomNumber   = TxtRoomNo.Text.Trim();
            room.RoomType     = (CmbType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Standard";
            room.Floor        = TxtFloor.Text.Trim();
            // A blank or non-numeric capacity is saved as 2 without a warning.
            room.Capacity     = int.TryParse(TxtCapacity.Text, out int cap) ? cap : 2;
            // The rate was checked as a number above.
            room.RatePerDay   = decimal.TryParse(TxtRate.Text, out decimal r) ? r : 0;
            // A blank extra-bed rate is saved as null rather than zero.
            room.ExtraBedRate = decimal.TryParse(TxtExtraBed.Text, out decimal eb) ? eb : null;
            room.Status       = (CmbStatus.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Available";
            room.Description  = TxtDesc.Text;

            _service.SaveRoom(room);
            // Setting DialogResult to true closes the dialog and tells the caller the room was
            // saved.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
