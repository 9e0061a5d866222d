/*
 * Shows party hall bookings in a grid, optionally limited by a from/to date range, and opens
 * dialogs to add, edit, invoice and cancel bookings or manage halls. Each action that may change
 * data ends by calling LoadData so the grid reflects the database again. Edit and cancel read the
 * booking id from the clicked button's Tag and open their own short-lived AppDbContext.
 * Cancellation sums recorded payments, marks the booking and its unpaid invoices cancelled, saves,
 * and then posts a refund entry.
 */
using Microsoft.EntityFrameworkCore;
using Rooms.Data;
using Rooms.Helpers;
using Rooms.Models;
using Rooms.Services;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;

namespace Rooms.Views.PartyHall
{
    public partial class PartyHallPage : Page
    {
        private readonly BookingService _service = new();
        private readonly InvoiceService _invoiceService = new();

        public PartyHallPage()
        {
            InitializeComponent();
            LoadData();
        }

        private void LoadData()
        {
            // The null-conditional reads treat a missing date picker the same as an unset date, so
            // no bound is applied on that side.
            var from = DpFrom?.SelectedDate;
            var to   = DpTo?.SelectedDate;
            DgHallBookings.ItemsSource = _service.GetAllHallBookings(from, to);
        }

        private void BtnFilter_Click(object sender, RoutedEventArgs e) => LoadData();

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            if (DpFrom != null) DpFrom.SelectedDate = null;
            if (DpTo   != null) DpTo.SelectedDate   = null;
            LoadData();
        }

        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            // Passing null opens the form for a new booking; the grid reloads only when the dialog
            // returns true.
            var dialog = new PartyHallFormDialog(null) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true) LoadData();
        }

        private void BtnManageHalls_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ManageHallsDialog { Owner = Window.GetWindow(this) };
            dialog.ShowDialog();
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button whose Tag holds an int booking id proceeds; anything else is ignored
            // without a message.
            if (sender is not Button btn || btn.Tag is not int id) return;

            using var db  = new AppDbContext();
            var booking   = db.PartyHallBookings
                              .Include(ph => ph.Guest)
                              .FirstOrDefault(ph => ph.Id == id);
            // A booking no longer in the database is skipped silently.
            if (booking == null) return;

            var dialog = new PartyHallFormDialog(booking) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true) LoadData();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not int id) return;

            using var db  = new AppDbContext();
            var booking   = db.PartyHallBookings
                              .Include(ph => ph.Guest)
                              .FirstOrDefault(ph => ph.Id == id);
            if (booking == null) return;

            // Only bookings in the "Booked" state can be cancelled; for example, one already
            // "Cancelled" shows this warning and stops.
            if (booking.Status != "Booked")
            {
                MessageBox.Show($"This booking is already {booking.Status}.",
                    "Cannot Cancel", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var reason = InputDialog.Show(
                $"Booking: {booking.BookingNo}\nGuest: {booking.Guest?.Name}\nHall: {booking.HallName}\n\nEnter cancellation reason (optional):",
                "Cancel Hall Booking", "", Window.GetWindow(this));
            // Null means the input dialog was dismissed; an empty reason is accepted and stored as
            // "Cancelled: ".
            if (reason == null) return;

            if (MessageBox.Show($"Are you sure you want to cancel booking {booking.BookingNo}?",
                    "Confirm Cancellation", MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes) return;

            // ── Sum actual payments before status change ──────────────────────────
            decimal totalPaid = db.Invoices
                .Include(i => i.Payments)
                .Where(i => i.PartyHallBookingId == id)
                .ToList()
                .SelectMany(i => i.Payments)
                .Sum(p => p.Amount);

            // Collected payments take precedence over the advance: payments of 3000 against an
            // advance of 5000 give a refund of 3000, while no payments give 5000.
            decimal refundDue = totalPaid > 0 ? totalPaid : booking.AdvanceAmount;

            booking.Status  = "Cancelled";
            booking.Remarks = string.IsNullOrEmpty(booking.Remarks)
                ? $"Cancelled: {reason}"
                : $"{booking.Remarks}\nCancelled: {reason}";

            // Only invoices still "Unpaid" are cancelled; invoices in any other status keep it.
            foreach (var inv in db.Invoices.Where(i => i.PartyHallBookingId == id && i.Status == "Unpaid").ToList())
                inv.Status = "Cancelled";

            // One SaveChanges commits the booking status, remarks and invoice changes together;
            // the refund posting below runs only after this commit.
            db.SaveChanges();

            // ── Cancellation refund entry ──────────────────────────────────────────
            if (refundDue > 0)
                AccountingService.AutoPostRefund(
                    bookingNo:   booking.BookingNo,
                    guestName:   booking.Guest?.Name ?? "Guest",
                    amount:      refundDue,
                    mode:        booking.AdvancePaymentMode ?? "Cash",
                    isRoomBooking: false);

            // The refund note is added, and the icon becomes a warning, only when a refund amount
            // is positive.
            string accNote = refundDue > 0
                ? $"\n\n💰 Refund Due: ₹{refundDue:N2} (advance/payments collected)"
                : "";

            MessageBox.Show("Hall booking cancelled successfully." + accNote,
                "Booking Cancelled", MessageBoxButton.OK,
                refundDue > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            LoadData();
        }

        private void BtnInvoice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not int id) return;
            try
            {
                // Any exception from generating the invoice or opening its dialog is shown as an
                // error, and the grid is not reloaded in that case.
                var invoice = _invoiceService.GenerateInvoiceFromHallBooking(id);
                var dialog  = new Invoices.InvoiceDialog(invoice.Id) { Owner = Window.GetWindow(this) };
                dialog.ShowDialog();
                LoadData();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
