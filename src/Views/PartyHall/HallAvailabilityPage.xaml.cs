/*
 * Shows one party hall's bookings for one chosen day as a one-line summary, a vertical hour
 * timeline and a list of detail cards. On load the page fills the hall list from BookingService,
 * selects the first hall and today, then calls RefreshView. After that, hall or date changes reach
 * RefreshView through FilterChanged, and a saved new booking calls it directly. RefreshView
 * queries the day's bookings once and hands the same list to the summary, timeline and card
 * builders, each of which clears and rebuilds its own panel. Timeline blocks and cards take
 * colours from SlotColors in the same list order, so the nth block and the nth card share a
 * colour.
 */
using Microsoft.EntityFrameworkCore;
using Rooms.Models;
using Rooms.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Rooms.Views.PartyHall
{
    public partial class HallAvailabilityPage : Page
    {
        /// <summary>
        /// One service instance serves both the hall-name lookup and every per-day booking query.
        /// </summary>
        private readonly BookingService _service = new();
        /// <summary>
        /// Stays false until OnPageLoaded runs, so FilterChanged ignores change events raised
        /// before the page has set up its hall list and date.
        /// </summary>
        private bool _loaded = false;

        // Colours for bookings in timeline
        private static readonly string[] SlotColors =
        {
            "#1A6B8A","#27AE60","#8E44AD","#E67E22","#C0392B","#2980B9","#16A085","#D35400"
        };

        // Timeline constants
        private const int TimelineStartHour = 7;   // 7 AM
        /// <summary>
        /// The window runs from 7 to 23, which is 16 hours; the summary measures free time against
        /// this span.
        /// </summary>
        private const int TimelineEndHour = 23;  // 11 PM
        /// <summary>
        /// Gives a canvas of 16 × 52 = 832 px plus a 20 px bottom margin, so 852 px tall.
        /// </summary>
        private const double PixelsPerHour = 52.0;
        /// <summary>
        /// Hour rows and booking blocks start just right of the label column and use the remaining
        /// width, for example 356 − 52 − 12 = 292 px for a row.
        /// </summary>
        private const double TimelineWidth = 356.0; // canvas width px
        private const double LabelWidth = 52.0; // left label

        public HallAvailabilityPage()
        {
            InitializeComponent();
            // Setup waits for Loaded instead of running in the constructor, so the hall list and
            // date are set once the page is shown.
            this.Loaded += OnPageLoaded;
        }

        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the page re-enters the visual tree; this guard keeps the
            // setup from running a second time.
            if (_loaded) return;
            _loaded = true;

            var halls = _service.GetHallNames();
            CmbHall.ItemsSource = halls;
            CmbHall.SelectedIndex = 0;
            DpDate.SelectedDate = DateTime.Today;

            RefreshView();
        }

        /// <summary>
        /// Takes plain EventArgs so one handler can serve several change events. Before the first
        /// load it does nothing.
        /// </summary>
        private void FilterChanged(object sender, EventArgs e)
        {
            if (_loaded) RefreshView();
        }

        /// <summary>
        /// These buttons only move the picker's date, starting from today when it is empty. They do
        /// not call RefreshView themselves.
        /// </summary>
        private void BtnPrevDay_Click(object s, RoutedEventArgs e) => DpDate.SelectedDate = (DpDate.SelectedDate ?? DateTime.Today).AddDays(-1);
        private void BtnToday_Click(object s, RoutedEventArgs e) => DpDate.SelectedDate = DateTime.Today;
        private void BtnNextDay_Click(object s, RoutedEventArgs e) => DpDate.SelectedDate = (DpDate.SelectedDate ?? DateTime.Today).AddDays(1);

        private void BtnNew_Click(object s, RoutedEventArgs e)
        {
            // The dialog is owned by this page's window, and the view reloads only when the dialog
            // returns true.
            var dlg = new PartyHallFormDialog(null) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true) RefreshView();
        }

        // ═══ Main refresh ═══════════════════════════════════════════════════

        private void RefreshView()
        {
            // Returns quietly when there is no hall or no date, for example when the hall list is
            // empty.
            if (CmbHall.SelectedItem == null || DpDate.SelectedDate == null) return;
            // The selected item's text is used as the hall key for the query.
            string hall = CmbHall.SelectedItem.ToString()!;
            DateTime date = DpDate.SelectedDate!.Value;

            var bookings = _service.GetHallBookingsByDate(hall, date);

            TxtBookingsHeader.Text = $"📋 Bookings — {date:dddd, dd MMM yyyy}";
            UpdateSummary(hall, date, bookings);
            DrawTimeline(bookings);
            DrawBookingCards(bookings, date);
        }

        // ═══ Summary ═════════════════════════════════════════════════════════

        private void UpdateSummary(string hall, DateTime date, List<PartyHallBooking> bookings)
        {
            // Booked hours are summed from each booking's span without clipping to the 7–23
            // window. For example, bookings of 10:00–13:00 and 18:00–22:30 give 7.5 booked and 8.5
            // free.
            int totalHours = TimelineEndHour - TimelineStartHour;
            double bookedHours = bookings.Sum(b => (b.ToTime - b.FromTime).TotalHours);
            double freeHours = totalHours - bookedHours;

            TxtSummary.Text = $"🏛 {hall}  |  📅 {date:dd-MMM-yyyy}  |  " +
                              $"✅ {bookings.Count} booking(s)  |  " +
                              $"⏰ {bookedHours:N1} hrs booked  |  " +
                              $"🟢 {freeHours:N1} hrs free";

            // The tint depends only on whether there are any bookings, not on how many hours are
            // taken.
            SummaryBorder.Background = bookings.Count == 0
                ? new SolidColorBrush(Color.FromRgb(234, 250, 241))   // green tint = free
                : new SolidColorBrush(Color.FromRgb(234, 244, 249));  // blue tint = booked
        }

        // ═══ Timeline canvas ═════════════════════════════════════════════════

        private void DrawTimeline(List<PartyHallBooking> bookings)
        {
            // Clearing first keeps repeated refreshes from stacking old grid lines and blocks.
            TimelineCanvas.Children.Clear();
            double totalHours = TimelineEndHour - TimelineStartHour;
            double canvasH = totalHours * PixelsPerHour + 20;
            TimelineCanvas.Height = canvasH;

            // ── Hour grid lines & labels ─────────────────────────────────
            for (int h = TimelineStartHour; h <= TimelineEndHour; h++)
            {
                // Hour h sits (h − 7) × 52 px from the top, so 9 AM is drawn at y = 104.
                double y = (h - TimelineStartHour) * PixelsPerHour;

                // Hour label
                var lbl = new TextBlock
                {
                    Text = DateTime.Today.AddHours(h).ToString("hh:mm tt"),
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    Width = LabelWidth,
                    TextAlignment = TextAlignment.Right
                };
                Canvas.SetLeft(lbl, 0);
                Canvas.SetTop(lbl, y + 2);
                TimelineCanvas.Children.Add(lbl);

                // Horizontal line
                var line = new Line
                {
                    X1 = LabelWidth + 8, X2 = TimelineWidth - 4,
                    Y1 = y, Y2 = y,
                    Stroke = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    StrokeThickness = 1
                };
                TimelineCanvas.Children.Add(line);

                // Background row for each hour
                if (h < TimelineEndHour)
                {
                    var rect = new Rectangle
                    {
                        Width = TimelineWidth - LabelWidth - 12,
                        Height = PixelsPerHour - 1,
                        Fill = new SolidColorBrush(Color.FromArgb(40, 39, 174, 96)),
                        RadiusX = 4, RadiusY = 4
                    };
                    Canvas.SetLeft(rect, LabelWidth + 8);
                    Canvas.SetTop(rect, y + 1);
                    TimelineCanvas.Children.Add(rect);
                }
            }

            // ── Booking blocks ────────────────────────────────────────────
            int ci = 0;
            foreach (var b in bookings)
            {
                // FromTime and ToTime are times of day. A 14:30–16:00 booking gives startY (14.5 −
                // 7) × 52 = 390 and endY 468, so the block is 78 px tall.
                double startY = (b.FromTime.TotalHours - TimelineStartHour) * PixelsPerHour;
                double endY = (b.ToTime.TotalHours - TimelineStartHour) * PixelsPerHour;
                double h = endY - startY;
                // Very short bookings still get a visible block. A 10-minute slot (about 8.7 px)
                // is drawn 16 px tall.
                if (h < 16) h = 16;

                // The colour index advances once per booking and wraps every 8, so the ninth
                // booking reuses the first colour.
                string hex = SlotColors[ci % SlotColors.Length]; ci++;
                var bgColor = ColorFromHex(hex);

                var block = new Border
                {
                    Width = TimelineWidth - LabelWidth - 14,
                    Height = h - 2,
                    Background = new SolidColorBrush(bgColor),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(6, 3, 6, 3),
                    ToolTip = $"{b.BookingNo}\n{b.Guest?.Name}\n{FormatTime(b.FromTime)} – {FormatTime(b.ToTime)}\n{b.EventType}"
                };

                var stack = new StackPanel();
                stack.Children.Add(new TextBlock
                {
                    Text = $"{FormatTime(b.FromTime)} – {FormatTime(b.ToTime)}",
                    Foreground = Brushes.White,
                    FontSize = 10,
                    FontWeight = FontWeights.Bold
                });
                // The guest line is added only when the block is taller than 30 px, which is
                // roughly 35 minutes, so it does not overflow short blocks.
                if (h > 30)
                    stack.Children.Add(new TextBlock
                    {
                        Text = b.Guest?.Name ?? b.BookingNo,
                        Foreground = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)),
                        FontSize = 10,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });

                block.Child = stack;
                Canvas.SetLeft(block, LabelWidth + 9);
                // The 2 px offset, like Height − 2, keeps a gap between adjacent blocks.
                Canvas.SetTop(block, startY + 2);
                TimelineCanvas.Children.Add(block);
            }
        }

        // ═══ Booking cards ════════════════════════════════════════════════════

        private void DrawBookingCards(List<PartyHallBooking> bookings, DateTime date)
        {
            // Cards are rebuilt from scratch on every refresh.
            BookingCards.Children.Clear();

            // With no bookings, a single message replaces the cards and the method ends.
            if (bookings.Count == 0)
            {
                BookingCards.Children.Add(new TextBlock
                {
                    Text = "🟢 Hall is fully available on this day.\nNo bookings found.",
                    FontSize = 14,
                    TextAlignment = TextAlignment.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(39, 174, 96)),
                    Margin = new Thickness(0, 40, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
                return;
            }

            int ci = 0;
            foreach (var b in bookings)
            {
                // This uses the same colour cycle and list order as DrawTimeline, so each card's
                // strip and time text match its timeline block.
                string hex = SlotColors[ci % SlotColors.Length]; ci++;
                var bg = ColorFromHex(hex);

                // Missing decoration or catering charges count as zero. For example, 20000 + null
                // + 15000 gives 35000, shown as ₹35,000.
                decimal total = b.HallCharges + (b.DecorationCharges ?? 0) + (b.CateringCharges ?? 0);

                var card = new Border
                {
                    Margin = new Thickness(0, 0, 0, 10),
                    CornerRadius = new CornerRadius(10),
                    BorderThickness = new Thickness(0, 0, 0, 0),
                    Background = new SolidColorBrush(Colors.White),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 12, ShadowDepth = 2, Opacity = 0.08, Color = Colors.Black
                    }
                };

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Color strip
                var strip = new Border
                {
                    Background = new SolidColorBrush(bg),
                    CornerRadius = new CornerRadius(10, 0, 0, 10)
                };
                Grid.SetColumn(strip, 0);

                // Content
                var content = new StackPanel { Margin = new Thickness(14, 10, 14, 10) };

                // Time row
                var timeRow = new DockPanel();
                timeRow.Children.Add(new TextBlock
                {
                    Text = $"⏰  {FormatTime(b.FromTime)}  –  {FormatTime(b.ToTime)}",
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(bg)
                });
                var bookNoLabel = new TextBlock
                {
                    Text = b.BookingNo,
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };
                DockPanel.SetDock(bookNoLabel, Dock.Right);
                // DockPanel fills its last child with the remaining space, so the booking number
                // is inserted first and docked right while the time text takes the rest of the
                // row.
                timeRow.Children.Insert(0, bookNoLabel);
                content.Children.Add(timeRow);

                content.Children.Add(MakeRow("👤 Guest", $"{b.Guest?.Name ?? "—"}", bold: true));
                content.Children.Add(MakeRow("📱 Mobile", $"{b.Guest?.Mobile ?? "—"}"));
                content.Children.Add(MakeRow("🎉 Event", $"{b.EventType}  |  {b.GuestCount} guests"));
                content.Children.Add(MakeRow("💰 Amount", $"₹{total:N0}  (Advance: ₹{b.AdvanceAmount:N0})"));
                if (!string.IsNullOrEmpty(b.Remarks))
                    content.Children.Add(MakeRow("📝 Remarks", b.Remarks));

                // Status badge
                var badgeColor = b.Status == "Booked" ? "#F39C12"
                               : b.Status == "Completed" ? "#27AE60" : "#E74C3C";
                var badge = new Border
                {
                    Background = new SolidColorBrush(ColorFromHex(badgeColor)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 2, 8, 2),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Margin = new Thickness(0, 6, 0, 0)
                };
                badge.Child = new TextBlock
                {
                    Text = b.Status,
                    Foreground = Brushes.White,
                    FontSize = 10,
                    FontWeight = FontWeights.Bold
                };
                content.Children.Add(badge);

                // Column 0 is the fixed 6 px colour strip; the content fills the star-sized column
                // 1.
                Grid.SetColumn(content, 1);
                grid.Children.Add(strip);
                grid.Children.Add(content);
                card.Child = grid;

                BookingCards.Children.Add(card);
            }
        }

        // ═══ Helpers ══════════════════════════════════════════════════════════

        private static string FormatTime(TimeSpan t)
        {
            // Adding the time of day to today's midnight allows 12-hour formatting, so 18:30 shows
            // as "06:30 PM".
            var dt = DateTime.Today.Add(t);
            return dt.ToString("hh:mm tt");
        }

        private static Color ColorFromHex(string hex)
        {
            // Expects six hex digits after an optional '#', with no alpha. For example, "#27AE60"
            // gives RGB (39, 174, 96).
            hex = hex.TrimStart('#');
            return Color.FromRgb(
                Convert.ToByte(hex.Substring(0, 2), 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16));
        }

        private static UIElement MakeRow(string label, string value, bool bold = false)
        {
            // The label is fixed at 90 px wide so the values on all of a card's rows line up.
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            panel.Children.Add(new TextBlock
            {
                Text = label + ": ",
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                FontSize = 12,
                Width = 90
            });
            panel.Children.Add(new TextBlock
            {
                Text = value,
                FontSize = 12,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80))
            });
            return panel;
        }
    }
}
