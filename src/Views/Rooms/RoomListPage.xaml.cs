/*
 * Displays every room as a card in RoomsPanel, coloured and labelled by status, each with an edit
 * button. LoadRooms fetches the rooms through the service and the non-cancelled bookings (with
 * their guests) from a short-lived context, then hands off to RenderRooms. RenderRooms rebuilds
 * all cards from those two cached lists. Filter and date changes only re-render from the cache,
 * while refresh and a confirmed add or edit dialog query again. With a date chosen, a room's shown
 * status comes from the bookings covering that date instead of its stored status, except for rooms
 * under maintenance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Rooms.Data;
using Rooms.Models;
using Rooms.Services;

namespace Rooms.Views.Rooms
{
    public partial class RoomListPage : Page
    {
        private readonly BookingService _service = new BookingService();
        /// <summary>
        /// Cached between renders so filter and date changes need no query.
        /// </summary>
        private List<Room> _allRooms = new();
        private List<Booking> _activeBookings = new();
        /// <summary>
        /// Null means cards show each room's stored status.
        /// </summary>
        private DateTime? _searchDate;

        public RoomListPage()
        {
            InitializeComponent();
            LoadRooms();
        }

        private void LoadRooms()
        {
            _allRooms = _service.GetAllRooms();
            using var context = new AppDbContext(); 
            // Guest is included and ToList runs before the context is disposed at method end, so
            // guest names stay readable from the cached bookings.
            _activeBookings = context.Bookings.Include(b => b.Guest).Where(b => b.Status != "Cancelled").ToList();
            RenderRooms();
        }

        private void RenderRooms()
        {
            // Returns early if the panel is not yet assigned, for example when a handler runs
            // during InitializeComponent.
            if (RoomsPanel == null) return;
            RoomsPanel.Children.Clear();
            // No selection, or an item with no content, falls back to "All", which shows every
            // room.
            var filter = (CmbFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All";

            foreach (var room in _allRooms)
            {
                string displayStatus = room.Status;
                string guestName = string.Empty;

                // If searching by date
                if (_searchDate.HasValue && room.Status != "Maintenance")
                {
                    // The date range is half-open, so check-in counts and check-out does not. With
                    // CheckIn on the 10th and CheckOut on the 12th, the 10th and 11th match but
                    // the 12th does not, and the room shows Available on its checkout day. If
                    // bookings overlap, the first one in list order wins.
                    var activeBooking = _activeBookings.FirstOrDefault(b => b.RoomId == room.Id && _searchDate.Value.Date >= b.CheckIn.Date && _searchDate.Value.Date < b.CheckOut.Date);
                    if (activeBooking != null)
                    {
                        // Any non-cancelled booking that is not CheckedIn shows as Booked.
                        displayStatus = activeBooking.Status == "CheckedIn" ? "Occupied" : "Booked";
                        guestName = activeBooking.Guest?.Name ?? string.Empty;
                    }
                    else
                    {
                        // This replaces a stored status such as Occupied, so the card reflects
                        // only the searched date.
                        displayStatus = "Available";
                    }
                }

                // The filter compares against the derived status, and the combo item text must
                // match these status strings exactly.
                if (filter != "All" && displayStatus != filter) continue;

                // Any status not listed here gets the grey fallback. The same colour fills both
                // the top bar and the badge.
                string statusColor = displayStatus switch
                {
                    "Available" => "#27AE60",
                    "Occupied" => "#E74C3C",
                    "Booked" or "Reserved" => "#F39C12",
                    "Maintenance" => "#95A5A6",
                    _ => "#7F8C8D"
                };

                var card = new Border
                {
                    Width = 160,
                    Height = 190,
                    Margin = new Thickness(8),
                    CornerRadius = new CornerRadius(12),
                    Background = Brushes.White,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 15, ShadowDepth = 2, Opacity = 0.1, Color = Colors.Black },
                    Tag = room
                };

                var topBar = new Border
                {
                    Height = 6,
                    CornerRadius = new CornerRadius(12, 12, 0, 0),
                    Background = new BrushConverter().ConvertFromString(statusColor) as Brush
                };

                var stack = new StackPanel { Margin = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Center };

                stack.Children.Add(new TextBlock
                {
                    Text = "🛏",
                    FontSize = 28,
                    HorizontalAlignment = HorizontalAlignment.Center
                });

                stack.Children.Add(new TextBlock
                {
                    Text = $"Room {room.RoomNumber}",
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = new BrushConverter().ConvertFromString("#2C3E50") as Brush
                });

                stack.Children.Add(new TextBlock
                {
                    Text = room.RoomType,
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = new BrushConverter().ConvertFromString("#7F8C8D") as Brush
                });

                stack.Children.Add(new TextBlock
                {
                    Text = $"₹{room.RatePerDay:N0}/night",
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = new BrushConverter().ConvertFromString("#1A6B8A") as Brush,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 4, 0, 4)
                });

                var statusBadge = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 3, 8, 3),
                    Background = new BrushConverter().ConvertFromString(statusColor) as Brush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = displayStatus,
                        Foreground = Brushes.White,
                        FontSize = 10,
                        FontWeight = FontWeights.SemiBold
                    }
                };
                stack.Children.Add(statusBadge);

                if (!string.IsNullOrEmpty(guestName))
                {
                    stack.Children.Add(new TextBlock
                    {
                        Text = "👤 " + guestName,
                        FontSize = 10,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Foreground = new BrushConverter().ConvertFromString("#7F8C8D") as Brush,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new Thickness(0, 4, 0, 0)
                    });
                }
                else
                {
                    // A fixed-height spacer takes the place of the guest line, so the edit button
                    // sits at the same height on every card.
                    stack.Children.Add(new TextBlock { Height = 14 });
                }

                var editBtn = new Button
                {
                    Content = "✏ Edit",
                    Margin = new Thickness(0, 8, 0, 0),
                    Tag = room,
                    FontSize = 11,
                    Padding = new Thickness(10, 4, 10, 4),
                    Background = new BrushConverter().ConvertFromString("#EAF4F9") as Brush,
                    Foreground = new BrushConverter().ConvertFromString("#1A6B8A") as Brush,
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // Each loop iteration has its own room variable, so every button edits the room on
                // its own card.
                editBtn.Click += (s, e) => EditRoom(room);
                stack.Children.Add(editBtn);

                var cardContent = new DockPanel();
                // Docking the bar to the top leaves the stack as the last child. DockPanel's
                // default last-child fill then gives it the rest of the card.
                DockPanel.SetDock(topBar, Dock.Top);
                cardContent.Children.Add(topBar);
                cardContent.Children.Add(stack);
                card.Child = cardContent;

                RoomsPanel.Children.Add(card);
            }
        }

        private void EditRoom(Room room)
        {
            var dlg = new RoomFormDialog(room) { Owner = Window.GetWindow(this) };
            // Rooms and bookings are reloaded only when the dialog returns true, so a cancelled
            // dialog leaves the cards as they are.
            if (dlg.ShowDialog() == true) LoadRooms();
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new RoomFormDialog(null) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true) LoadRooms();
        }

        /// <summary>
        /// Unlike the filter and date handlers, refresh queries rooms and bookings again.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => LoadRooms();

        private void CmbFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) => RenderRooms();

        private void DpSearchDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared picker gives null here, which brings back stored statuses on the next
            // render.
            _searchDate = DpSearchDate.SelectedDate;
            RenderRooms();
        }

        private void BtnClearDate_Click(object sender, RoutedEventArgs e)
        {
            // When the date actually changes, this raises SelectedDateChanged, and that handler
            // resets _searchDate and re-renders.
            DpSearchDate.SelectedDate = null;
        }
    }
}
