/*
 * Handles the data side of room bookings, party hall bookings, rooms, guests and revenue reporting
 * through Entity Framework. Every method opens its own AppDbContext and disposes it before
 * returning, so the class keeps no state between calls and returned entities are no longer
 * tracked. Room bookings that share a BookingNo act as one group on check-in, check-out and
 * cancellation. Advance amounts are handed to AccountingService only after SaveChanges, and
 * cancellation posts the computed refund the same way. The reporting methods add those advance
 * amounts to payment totals, and GetAnalyticsData reuses GetDashboardStats for its cash and bank
 * split.
 */
using Microsoft.EntityFrameworkCore;
using Rooms.Data;
using Rooms.Models;

namespace Rooms.Services;

public class BookingService
{
    /// <summary>
    /// Builds the number from today's date, then a count of every Bookings row plus one, padded to
    /// at least four digits. The count covers all days, not just today: with 41 rows the suffix is
    /// 0042, and past 9999 rows the suffix grows to five digits.
    /// </summary>
    public string GenerateBookingNo()
    {
        using var db = new AppDbContext();
        var count = db.Bookings.Count() + 1;
        return $"BK{DateTime.Now:yyyyMMdd}{count:D4}";
    }

    /// <summary>
    /// Same scheme as GenerateBookingNo, but with the PH prefix and counted over PartyHallBookings,
    /// so room and hall sequences run independently.
    /// </summary>
    public string GenerateHallBookingNo()
    {
        using var db = new AppDbContext();
        var count = db.PartyHallBookings.Count() + 1;
        return $"PH{DateTime.Now:yyyyMMdd}{count:D4}";
    }

    /// <summary>
    /// Returns true when no live booking of the room overlaps the requested stay. Overlap is a
    /// half-open test: an existing stay from day 10 to day 12 and a new one from day 12 to day 14
    /// give CheckIn 10 &lt; 14 but CheckOut 12 &gt; 12 false, so back-to-back stays do not clash.
    /// </summary>
    public bool IsRoomAvailable(int roomId, DateTime checkIn, DateTime checkOut, int? excludeBookingId = null)
    {
        using var db = new AppDbContext();
        // Cancelled and CheckedOut rows free the room; every other status, including unknown ones,
        // still blocks it.
        var query = db.Bookings
            .Where(b => b.RoomId == roomId
                && b.Status != "Cancelled"
                && b.Status != "CheckedOut"
                && b.CheckIn < checkOut
                && b.CheckOut > checkIn);

        // Lets an edit of an existing booking ignore its own row, which would otherwise always
        // overlap itself.
        if (excludeBookingId.HasValue)
            query = query.Where(b => b.Id != excludeBookingId.Value);

        return !query.Any();
    }

    /// <summary>
    /// A caller-supplied BookingNo or Status is kept; only empty values get the generated number
    /// and the Booked default. Reusing an existing BookingNo places this row in the group that
    /// CheckIn, CheckOut and CancelBooking handle together.
    /// </summary>
    public Booking CreateBooking(Booking booking)
    {
        using var db = new AppDbContext();
        if (string.IsNullOrEmpty(booking.BookingNo))
            booking.BookingNo = GenerateBookingNo();
        if (string.IsNullOrEmpty(booking.Status))
            booking.Status = "Booked";
        booking.CreatedAt = DateTime.Now;
        db.Bookings.Add(booking);
        // Saved before posting, so the booking exists with its final number when accounting
        // records it.
        db.SaveChanges();

        // Auto-post advance payment to accounting (advance = FULL PAYMENT)
        if (booking.AdvanceAmount > 0)
        {
            // Only used for the name on the accounting entry; a missing guest row falls back to
            // the text Guest.
            var guest = db.Guests.Find(booking.GuestId);
            AccountingService.AutoPostAdvancePayment(
                booking.BookingNo, guest?.Name ?? "Guest",
                booking.AdvanceAmount, booking.AdvancePaymentMode, isRoomBooking: true);
        }

        return booking;
    }

    /// <summary>
    /// Does nothing for an unknown id. The given row only supplies the BookingNo; every row sharing
    /// it is marked CheckedIn with its own timestamp and its room set to Occupied, all in one
    /// SaveChanges.
    /// </summary>
    public void CheckIn(int bookingId)
    {
        using var db = new AppDbContext();
        var booking = db.Bookings.FirstOrDefault(b => b.Id == bookingId);
        if (booking == null) return;

        // Update all bookings with this BookingNo (group check-in)
        var bookings = db.Bookings.Include(b => b.Room).Where(b => b.BookingNo == booking.BookingNo).ToList();
        foreach (var b in bookings)
        {
            b.Status = "CheckedIn";
            b.ActualCheckIn = DateTime.Now;
            // Include loads the room so its status change is tracked and saved with the bookings;
            // a booking without a room only changes its own status.
            if (b.Room != null)
                b.Room.Status = "Occupied";
        }
        db.SaveChanges();
    }

    /// <summary>
    /// Mirror of CheckIn: every row of the group becomes CheckedOut and its room Available. No
    /// status check is made here, so the current status of the group does not matter.
    /// </summary>
    public void CheckOut(int bookingId)
    {
        using var db = new AppDbContext();
        var booking = db.Bookings.FirstOrDefault(b => b.Id == bookingId);
        if (booking == null) return;

        // Update all bookings with this BookingNo (group checkout)
        var bookings = db.Bookings.Include(b => b.Room).Where(b => b.BookingNo == booking.BookingNo).ToList();
        foreach (var b in bookings)
        {
            b.Status = "CheckedOut";
            b.ActualCheckOut = DateTime.Now;
            if (b.Room != null)
                b.Room.Status = "Available";
        }
        db.SaveChanges();
    }

    /// <summary>
    /// Outcome of CancelBooking; RefundAmount stays zero unless the cancellation succeeded and
    /// money had been collected.
    /// </summary>
    public class CancelResult
    {
        public bool Success { get; init; }
        public string Message { get; init; } = "";
        public decimal RefundAmount { get; init; }
    }

    /// <summary>
    /// Only the status of the row with the given id is checked; once it is Booked, every row
    /// sharing its BookingNo is cancelled, whatever their own statuses.
    /// </summary>
    public CancelResult CancelBooking(int bookingId, string? cancelReason = null)
    {
        using var db = new AppDbContext();
        var booking = db.Bookings.Include(b => b.Guest).FirstOrDefault(b => b.Id == bookingId);
        if (booking == null)
            return new CancelResult { Success = false, Message = "Booking not found." };

        // Verify booking status allows cancellation
        switch (booking.Status)
        {
            case "CheckedIn":
                return new CancelResult
                {
                    Success = false,
                    Message = $"Cannot cancel booking {booking.BookingNo}.\n\n" +
                              "Guest is currently checked-in.\n" +
                              "Please perform Check-Out first, then the booking will be completed."
                };
            case "CheckedOut":
                return new CancelResult
                {
                    Success = false,
                    Message = $"Cannot cancel booking {booking.BookingNo}.\n\n" +
                              "This booking has already been checked out and completed.\n" +
                              "You can only cancel bookings that have not yet checked in."
                };
            case "Cancelled":
                return new CancelResult { Success = false, Message = $"Booking {booking.BookingNo} is already cancelled." };
            default:
                // Anything that reaches default and is not Booked is rejected, so only Booked
                // falls through to cancellation.
                if (booking.Status != "Booked")
                    return new CancelResult { Success = false, Message = $"Unknown booking status '{booking.Status}'. Cannot cancel." };
                break;
        }

        // Invoices and their payments are loaded so the refund can be summed and unpaid invoices
        // voided in the same save.
        var bookings = db.Bookings.Include(b => b.Room).Include(b => b.Invoices)
            .ThenInclude(i => i.Payments)
            .Where(b => b.BookingNo == booking.BookingNo).ToList();

        decimal totalRefund = 0;
        foreach (var b in bookings)
        {
            // Calculate total payments received for this booking (advance = full payment)
            var totalPaid = b.Invoices.SelectMany(i => i.Payments).Sum(p => p.Amount);
            // Recorded payments take precedence over the advance figure: payments of 3000 against
            // an advance of 5000 give 3000, while no payments and an advance of 2000 give 2000. A
            // row with neither adds nothing.
            var refundDue = totalPaid > 0 ? totalPaid : b.AdvanceAmount;
            totalRefund += refundDue;

            b.Status = "Cancelled";
            // With a reason, it is put in front of any existing remarks, e.g. reason Double entry
            // and remarks VIP give Cancelled: Double entry. VIP; without a reason the remarks stay
            // as they were.
            b.Remarks = string.IsNullOrEmpty(cancelReason) ? b.Remarks : $"Cancelled: {cancelReason}. {b.Remarks}".Trim();
            // Only rooms in one of these three states are reset, so a room under Maintenance keeps
            // that status.
            if (b.Room != null && (b.Room.Status == "Booked" || b.Room.Status == "Reserved" || b.Room.Status == "Occupied"))
                b.Room.Status = "Available";

            // Void related invoices
            foreach (var invoice in b.Invoices.Where(i => i.Status != "Paid"))
                invoice.Status = "Cancelled";
        }

        // One save commits all booking, room and invoice changes; invoices already Paid keep their
        // status but their payments still count toward the refund.
        db.SaveChanges();

        // Auto-post refund if payments were collected
        if (totalRefund > 0)
        {
            // The refund is posted after the save under the group's BookingNo, using the advance
            // payment mode of the checked row, or Cash when it has none.
            var guestName = booking.Guest?.Name ?? "Guest";
            AccountingService.AutoPostRefund(
                booking.BookingNo, guestName, totalRefund,
                booking.AdvancePaymentMode ?? "Cash", isRoomBooking: true);
        }

        // The success message only mentions the refund when one was computed.
        var refundMsg = totalRefund > 0 ? $"\n\n💰 Refund Due: ₹{totalRefund:N2} (advance/payments collected)" : "";
        return new CancelResult
        {
            Success = true,
            RefundAmount = totalRefund,
            Message = $"Booking {booking.BookingNo} cancelled successfully." + refundMsg
        };
    }

    /// <summary>
    /// Newest created first, with guest and room loaded because the context is disposed once this
    /// returns.
    /// </summary>
    public List<Booking> GetAllBookings()
    {
        using var db = new AppDbContext();
        return db.Bookings
            .Include(b => b.Guest)
            .Include(b => b.Room)
            .OrderByDescending(b => b.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// Active means Booked or CheckedIn; sorted by planned check-in, latest first.
    /// </summary>
    public List<Booking> GetActiveBookings()
    {
        using var db = new AppDbContext();
        return db.Bookings
            .Include(b => b.Guest)
            .Include(b => b.Room)
            .Where(b => b.Status == "Booked" || b.Status == "CheckedIn")
            .OrderByDescending(b => b.CheckIn)
            .ToList();
    }

    /// <summary>
    /// Loads the full graph in one query: guest with proofs, room, and invoices with both their
    /// items and payments. Returns null when the id is unknown.
    /// </summary>
    public Booking? GetBookingById(int id)
    {
        using var db = new AppDbContext();
        return db.Bookings
            .Include(b => b.Guest).ThenInclude(g => g!.Proofs)
            .Include(b => b.Room)
            .Include(b => b.Invoices).ThenInclude(i => i.Items)
            .Include(b => b.Invoices).ThenInclude(i => i.Payments)
            .FirstOrDefault(b => b.Id == id);
    }

    /// <summary>
    /// Uses the same half-open overlap and status rules as IsRoomAvailable, applied to all rooms at
    /// once.
    /// </summary>
    public List<Room> GetAvailableRooms(DateTime checkIn, DateTime checkOut)
    {
        using var db = new AppDbContext();
        // The blocking room ids are materialised first and then used in Contains, which becomes a
        // list filter in the room query.
        var occupiedRoomIds = db.Bookings
            .Where(b => b.Status != "Cancelled" && b.Status != "CheckedOut"
                && b.CheckIn < checkOut && b.CheckOut > checkIn)
            .Select(b => b.RoomId)
            .ToList();

        // Inactive rooms and rooms in Maintenance are left out even when no booking blocks them.
        return db.Rooms
            .Where(r => r.IsActive && r.Status != "Maintenance"
                && !occupiedRoomIds.Contains(r.Id))
            .OrderBy(r => r.RoomNumber)
            .ToList();
    }

    public List<Room> GetAllRooms()
    {
        using var db = new AppDbContext();
        return db.Rooms.Where(r => r.IsActive).OrderBy(r => r.RoomNumber).ToList();
    }

    /// <summary>
    /// Id 0 means a new room; any other id overwrites the stored row through Update, which marks
    /// every property as changed.
    /// </summary>
    public void SaveRoom(Room room)
    {
        using var db = new AppDbContext();
        if (room.Id == 0)
            db.Rooms.Add(room);
        else
            db.Rooms.Update(room);
        db.SaveChanges();
    }

    /// <summary>
    /// Soft delete: the row stays and bookings that reference it are untouched, while GetAllRooms
    /// and GetAvailableRooms hide it through IsActive. An unknown id does nothing.
    /// </summary>
    public void DeleteRoom(int roomId)
    {
        using var db = new AppDbContext();
        var room = db.Rooms.Find(roomId);
        if (room != null)
        {
            room.IsActive = false;
            db.SaveChanges();
        }
    }

    /// <summary>
    /// Same insert-or-update rule as SaveRoom; after an insert the returned guest carries the
    /// generated Id.
    /// </summary>
    public Guest SaveGuest(Guest guest)
    {
        using var db = new AppDbContext();
        if (guest.Id == 0)
            db.Guests.Add(guest);
        else
            db.Guests.Update(guest);
        db.SaveChanges();
        return guest;
    }

    /// <summary>
    /// Both filters are optional and combine with AND; with no text and no dates, the first 50
    /// guests by name are returned.
    /// </summary>
    public List<Guest> SearchGuests(string query, DateTime? fromDate = null, DateTime? toDate = null)
    {
        using var db = new AppDbContext();
        var q = db.Guests.AsQueryable();
        // Substring match on name, mobile or ID proof number; null mobile and proof fields are
        // skipped rather than matched.
        if (!string.IsNullOrWhiteSpace(query))
        {
            q = q.Where(g => g.Name.Contains(query)
                || (g.Mobile != null && g.Mobile.Contains(query))
                || (g.IdProofNumber != null && g.IdProofNumber.Contains(query)));
        }
        // A guest matches when any room booking checked in, or any hall event fell, inside the
        // range; a missing bound becomes DateTime.MinValue or MaxValue, so one-sided ranges work.
        if (fromDate.HasValue || toDate.HasValue)
        {
            var start = fromDate ?? DateTime.MinValue;
            var end = toDate ?? DateTime.MaxValue;
            var bookingGuestIds = db.Bookings
                .Where(b => b.CheckIn >= start && b.CheckIn <= end)
                .Select(b => b.GuestId);
            var hallGuestIds = db.PartyHallBookings
                .Where(ph => ph.EventDate >= start && ph.EventDate <= end)
                .Select(ph => ph.GuestId);
            // The two id queries stay unexecuted and are composed into the guest query, so the
            // filtering runs in the database when the list is built.
            var allGuestIds = bookingGuestIds.Union(hallGuestIds);
            q = q.Where(g => allGuestIds.Contains(g.Id));
        }
        return q.OrderBy(g => g.Name).Take(50).ToList();
    }

    /// <summary>
    /// Every room booking of the guest, of any status, latest check-in first.
    /// </summary>
    public List<Booking> GetGuestStayHistory(int guestId)
    {
        using var db = new AppDbContext();
        return db.Bookings
            .Include(b => b.Room)
            .Where(b => b.GuestId == guestId)
            .OrderByDescending(b => b.CheckIn)
            .ToList();
    }

    /// <summary>
    /// Hall bookings of the guest, latest event first; Guest is not loaded.
    /// </summary>
    public List<PartyHallBooking> GetGuestHallHistory(int guestId)
    {
        using var db = new AppDbContext();
        return db.PartyHallBookings
            .Where(ph => ph.GuestId == guestId)
            .OrderByDescending(ph => ph.EventDate)
            .ToList();
    }

    /// <summary>
    /// Unlike CreateBooking, this always overwrites BookingNo and Status, so a hall booking cannot
    /// share an existing number. The advance is posted after the save as for rooms, flagged as a
    /// hall booking.
    /// </summary>
    public PartyHallBooking CreateHallBooking(PartyHallBooking booking)
    {
        using var db = new AppDbContext();
        booking.BookingNo = GenerateHallBookingNo();
        booking.Status = "Booked";
        booking.CreatedAt = DateTime.Now;
        db.PartyHallBookings.Add(booking);
        db.SaveChanges();

        // Auto-post advance payment to accounting (advance = FULL PAYMENT)
        if (booking.AdvanceAmount > 0)
        {
            var guest = db.Guests.Find(booking.GuestId);
            AccountingService.AutoPostAdvancePayment(
                booking.BookingNo, guest?.Name ?? "Guest",
                booking.AdvanceAmount, booking.AdvancePaymentMode, isRoomBooking: false);
        }

        return booking;
    }

    /// <summary>
    /// Both bounds are cut to midnight before being compared with EventDate, and either can be
    /// omitted.
    /// </summary>
    public List<PartyHallBooking> GetAllHallBookings(DateTime? fromDate = null, DateTime? toDate = null)
    {
        using var db = new AppDbContext();
        var query = db.PartyHallBookings.Include(ph => ph.Guest).AsQueryable();
        if (fromDate.HasValue)
        {
            var fDate = fromDate.Value.Date;
            query = query.Where(ph => ph.EventDate >= fDate);
        }
        if (toDate.HasValue)
        {
            var tDate = toDate.Value.Date;
            query = query.Where(ph => ph.EventDate <= tDate);
        }
        return query.OrderByDescending(ph => ph.EventDate).ToList();
    }

    /// <summary>
    /// Non-cancelled bookings of one hall on one calendar day, ordered by start time.
    /// </summary>
    public List<PartyHallBooking> GetHallBookingsByDate(string hallName, DateTime date)
    {
        using var db = new AppDbContext();
        var dateOnly = date.Date;
        return db.PartyHallBookings
            .Include(ph => ph.Guest)
            .Where(ph => ph.HallName == hallName && ph.EventDate.Date == dateOnly && ph.Status != "Cancelled")
            .OrderBy(ph => ph.FromTime)
            .ToList();
    }

    /// <summary>
    /// Same half-open overlap as rooms, on time of day within one date: an existing 14:00 to 17:00
    /// slot and a request from 17:00 to 20:00 give 14:00 &lt; 20:00 but 17:00 &gt; 17:00 false, so
    /// the slot is free. Only Cancelled frees a slot.
    /// </summary>
    public bool IsHallTimeSlotAvailable(string hallName, DateTime date, TimeSpan fromTime, TimeSpan toTime, int? excludeBookingId = null)
    {
        using var db = new AppDbContext();
        var dateOnly = date.Date;
        var query = db.PartyHallBookings
            .Where(ph => ph.HallName == hallName && ph.EventDate.Date == dateOnly
                && ph.Status != "Cancelled"
                && ph.FromTime < toTime && ph.ToTime > fromTime);

        if (excludeBookingId.HasValue)
            query = query.Where(ph => ph.Id != excludeBookingId.Value);

        return !query.Any();
    }

    public List<string> GetHallNames()
    {
        using var db = new AppDbContext();
        // Get from PartyHall master table (active only)
        var hallsFromMaster = db.PartyHalls.Where(ph => ph.IsActive).Select(ph => ph.Name).ToList();
        // Also get from existing bookings (for historical data)
        var hallsFromBookings = db.PartyHallBookings.Select(ph => ph.HallName).Distinct().ToList();
        // Union removes duplicates, so a hall in both lists appears once; names found only in
        // bookings stay listed even when no active master row exists.
        return hallsFromMaster.Union(hallsFromBookings).OrderBy(h => h).ToList();
    }

    /// <summary>
    /// Counts only active rooms. A room in any other status counts toward the total but none of the
    /// four buckets, so the buckets need not add up to the total.
    /// </summary>
    public (int total, int occupied, int available, int booked, int maintenance) GetRoomStats()
    {
        using var db = new AppDbContext();
        var rooms = db.Rooms.Where(r => r.IsActive).ToList();
        return (
            rooms.Count,
            rooms.Count(r => r.Status == "Occupied"),
            rooms.Count(r => r.Status == "Available"),
            rooms.Count(r => r.Status == "Booked"),
            rooms.Count(r => r.Status == "Maintenance")
        );
    }

    /// <summary>
    /// Totals for a date range; CashRevenue plus BankRevenue always equals TotalRevenue.
    /// </summary>
    public class DashboardStats
    {
        public int CheckIns { get; set; }
        public int CheckOuts { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal CashRevenue { get; set; }
        public decimal BankRevenue { get; set; }
    }

    /// <summary>
    /// Both dates are widened to whole days: the range starts at midnight of fromDate and ends at
    /// 23:59:59 of toDate.
    /// </summary>
    public DashboardStats GetDashboardStats(DateTime fromDate, DateTime toDate)
    {
        using var db = new AppDbContext();
        var from = fromDate.Date;
        var to = toDate.Date.AddDays(1).AddSeconds(-1);

        // Counts use the actual timestamps set by CheckIn and CheckOut, so bookings that never
        // checked in or out are not counted.
        var checkIns = db.Bookings.Count(b => b.ActualCheckIn != null && b.ActualCheckIn >= from && b.ActualCheckIn <= to);
        var checkOuts = db.Bookings.Count(b => b.ActualCheckOut != null && b.ActualCheckOut >= from && b.ActualCheckOut <= to);

        // Payment revenue here comes only from cafe invoices; this query is reused for the two
        // mode-filtered sums.
        var cafeRevenue = db.Payments.Where(p => p.Invoice != null && p.Invoice.IsCafe
            && p.PaymentDate >= from && p.PaymentDate <= to);
        // The nullable cast makes Sum yield null on no rows, which the ?? turns into 0.
        decimal cashRevenue = cafeRevenue.Where(p => p.PaymentMode == "Cash").Sum(p => (decimal?)p.Amount) ?? 0;
        decimal bankRevenue = cafeRevenue.Where(p => p.PaymentMode != "Cash").Sum(p => (decimal?)p.Amount) ?? 0;

        // Advance payments as revenue (advance amount is charged from the party & exposed as revenue)
        var activeRoomBookings = db.Bookings
            .Where(b => b.AdvanceAmount > 0 && b.Status != "Cancelled"
                && b.CreatedAt >= from && b.CreatedAt <= to)
            .ToList();
        // Advance amounts of non-cancelled room bookings created in the range are added as
        // revenue; a blank payment mode counts as cash, every other mode as bank.
        decimal roomAdvCash = activeRoomBookings
            .Where(b => string.IsNullOrWhiteSpace(b.AdvancePaymentMode) || b.AdvancePaymentMode == "Cash")
            .Sum(b => (decimal?)b.AdvanceAmount) ?? 0;
        decimal roomAdvBank = activeRoomBookings
            .Where(b => !string.IsNullOrWhiteSpace(b.AdvancePaymentMode) && b.AdvancePaymentMode != "Cash")
            .Sum(b => (decimal?)b.AdvanceAmount) ?? 0;

        // Same split for hall booking advances.
        var activeHallBookings = db.PartyHallBookings
            .Where(ph => ph.AdvanceAmount > 0 && ph.Status != "Cancelled"
                && ph.CreatedAt >= from && ph.CreatedAt <= to)
            .ToList();
        decimal hallAdvCash = activeHallBookings
            .Where(ph => string.IsNullOrWhiteSpace(ph.AdvancePaymentMode) || ph.AdvancePaymentMode == "Cash")
            .Sum(ph => (decimal?)ph.AdvanceAmount) ?? 0;
        decimal hallAdvBank = activeHallBookings
            .Where(ph => !string.IsNullOrWhiteSpace(ph.AdvancePaymentMode) && ph.AdvancePaymentMode != "Cash")
            .Sum(ph => (decimal?)ph.AdvanceAmount) ?? 0;

        // Example: cafe cash 1000, room advance cash 5000 and hall advance bank 3000 give
        // CashRevenue 6000, BankRevenue 3000 and TotalRevenue 9000.
        decimal totalCash = cashRevenue + roomAdvCash + hallAdvCash;
        decimal totalBank = bankRevenue + roomAdvBank + hallAdvBank;

        return new DashboardStats
        {
            CheckIns = checkIns,
            CheckOuts = checkOuts,
            TotalRevenue = totalCash + totalBank,
            CashRevenue = totalCash,
            BankRevenue = totalBank
        };
    }

    /// <summary>
    /// Today as both ends of the range.
    /// </summary>
    public (int checkIns, int checkOuts, decimal revenue) GetTodayStats()
    {
        var stats = GetDashboardStats(DateTime.Today, DateTime.Today);
        return (stats.CheckIns, stats.CheckOuts, stats.TotalRevenue);
    }

    /// <summary>
    /// Percentages are rounded to one decimal, while CashBankRatioText shows whole numbers.
    /// </summary>
    public class AnalyticsData
    {
        public decimal RoomRevenue { get; set; }
        public decimal CafeRevenue { get; set; }
        public decimal HallRevenue { get; set; }
        public decimal TotalRevenue { get; set; }

        public double RoomRevPercent { get; set; }
        public double CafeRevPercent { get; set; }
        public double HallRevPercent { get; set; }

        public double CashPercent { get; set; }
        public double BankPercent { get; set; }
        public string CashBankRatioText { get; set; } = "0% / 0%";

        public List<DailyTrendBar> DailyBars { get; set; } = new();
    }

    /// <summary>
    /// One column of the daily chart; BarHeight runs from 6 to 125.
    /// </summary>
    public class DailyTrendBar
    {
        public string DateLabel { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public double BarHeight { get; set; }
        public string ToolTipText { get; set; } = string.Empty;
        public string DisplayAmount { get; set; } = "₹0";
    }

    /// <summary>
    /// Builds the revenue mix, the cash and bank split and a daily chart for the range. Room, hall
    /// and cafe totals come from payments on linked invoices plus non-cancelled advance amounts;
    /// the cash and bank split is taken from GetDashboardStats and is computed separately from
    /// those totals.
    /// </summary>
    public AnalyticsData GetAnalyticsData(DateTime fromDate, DateTime toDate)
    {
        using var db = new AppDbContext();
        var from = fromDate.Date;
        var to = toDate.Date.AddDays(1).AddSeconds(-1);

        // 1. Composition Revenue Breakdown
        var allPaymentsList = db.Payments
            .Include(p => p.Invoice)
            .Where(p => p.PaymentDate >= from && p.PaymentDate <= to)
            .ToList();

        // Payments are split by their invoice: cafe invoices, non-cafe invoices tied to a room
        // booking, and non-cafe invoices tied to a hall booking. Payments without an invoice count
        // in none of them.
        decimal cafeRevenue = allPaymentsList.Where(p => p.Invoice != null && p.Invoice.IsCafe).Sum(p => p.Amount);
        decimal roomRevenue = allPaymentsList.Where(p => p.Invoice != null && p.Invoice.BookingId != null && !p.Invoice.IsCafe).Sum(p => p.Amount);
        decimal hallRevenue = allPaymentsList.Where(p => p.Invoice != null && p.Invoice.PartyHallBookingId != null && !p.Invoice.IsCafe).Sum(p => p.Amount);

        // Add advance payments as revenue dynamically
        var roomAdv = db.Bookings
            .Where(b => b.AdvanceAmount > 0 && b.Status != "Cancelled" && b.CreatedAt.Date >= from && b.CreatedAt.Date <= to)
            .Sum(b => (decimal?)b.AdvanceAmount) ?? 0;
        var hallAdv = db.PartyHallBookings
            .Where(ph => ph.AdvanceAmount > 0 && ph.Status != "Cancelled" && ph.CreatedAt.Date >= from && ph.CreatedAt.Date <= to)
            .Sum(ph => (decimal?)ph.AdvanceAmount) ?? 0;

        // Advances are counted by the creation date of the booking, not by a payment date.
        roomRevenue += roomAdv;
        hallRevenue += hallAdv;

        decimal composedTotal = roomRevenue + cafeRevenue + hallRevenue;

        // Each share is its part over the sum of the three, times 100: room 6000, cafe 3000 and
        // hall 1000 give 60, 30 and 10. All three are 0 when there is no revenue.
        double roomRevPercent = composedTotal > 0 ? (double)(roomRevenue / composedTotal * 100) : 0;
        double cafeRevPercent = composedTotal > 0 ? (double)(cafeRevenue / composedTotal * 100) : 0;
        double hallRevPercent = composedTotal > 0 ? (double)(hallRevenue / composedTotal * 100) : 0;

        // 2. Summary percentages for cash vs bank
        var stats = GetDashboardStats(fromDate, toDate);
        // The cash and bank shares come from the dashboard totals, which count cafe payments and
        // advances only.
        double totalSummaryRevenue = (double)(stats.CashRevenue + stats.BankRevenue);
        double cashSummaryPercent = totalSummaryRevenue > 0 ? (double)(stats.CashRevenue / (decimal)totalSummaryRevenue * 100) : 0;
        double bankSummaryPercent = totalSummaryRevenue > 0 ? (double)(stats.BankRevenue / (decimal)totalSummaryRevenue * 100) : 0;

        // 3. Daily Trend data
        var dailyBars = new List<DailyTrendBar>();

        var startDate = fromDate.Date;
        var endDate = toDate.Date;

        // Inclusive day count. A range longer than 14 days is cut to the last 7 days ending at
        // toDate, so a 20-day range charts only its final 7 days, while 14 days or fewer chart
        // every day.
        var daysDiff = (endDate - startDate).TotalDays + 1;
        int maxDays = 14;
        if (daysDiff > maxDays)
        {
            startDate = endDate.AddDays(-6);
        }

        // Every day of the window is seeded with 0 so days with no income still get a bar.
        var dailyMap = new Dictionary<DateTime, decimal>();
        for (var d = startDate; d <= endDate; d = d.AddDays(1))
        {
            dailyMap[d] = 0;
        }

        // Payments already fetched for the full range are reused; those on days outside the chart
        // window are skipped by the key check.
        foreach (var payment in allPaymentsList)
        {
            var d = payment.PaymentDate.Date;
            if (dailyMap.ContainsKey(d))
                dailyMap[d] += payment.Amount;
        }

        // Advances go on the day their booking was created, matching how they enter the totals
        // above.
        var trendBookings = db.Bookings.Where(b => b.AdvanceAmount > 0 && b.Status != "Cancelled" && b.CreatedAt.Date >= startDate && b.CreatedAt.Date <= endDate).ToList();
        foreach (var b in trendBookings)
        {
            var d = b.CreatedAt.Date;
            if (dailyMap.ContainsKey(d)) dailyMap[d] += b.AdvanceAmount;
        }
        var trendHalls = db.PartyHallBookings.Where(ph => ph.AdvanceAmount > 0 && ph.Status != "Cancelled" && ph.CreatedAt.Date >= startDate && ph.CreatedAt.Date <= endDate).ToList();
        foreach (var ph in trendHalls)
        {
            var d = ph.CreatedAt.Date;
            if (dailyMap.ContainsKey(d)) dailyMap[d] += ph.AdvanceAmount;
        }

        // DefaultIfEmpty guards Max when fromDate is after toDate and the map stays empty.
        decimal maxAmount = dailyMap.Values.DefaultIfEmpty(0).Max();

        foreach (var kvp in dailyMap)
        {
            // Heights scale so the busiest day reaches 125, with a floor of 6: with a maximum of
            // 10000, a day of 4000 gets 50 and a day of 400 would get 5, raised to 6. When every
            // day is 0, all bars are 6.
            double height = maxAmount > 0 ? (double)(kvp.Value / maxAmount) * 125 : 6;
            if (height < 6) height = 6;

            dailyBars.Add(new DailyTrendBar
            {
                DateLabel = kvp.Key.ToString("dd-MMM"),
                Amount = kvp.Value,
                DisplayAmount = kvp.Value > 0 ? $"₹{kvp.Value:N0}" : "₹0",
                BarHeight = height,
                ToolTipText = $"{kvp.Key:dd-MMM-yyyy}: ₹{kvp.Value:N2}"
            });
        }

        // The percentages are rounded here, but the ratio text formats the unrounded values with
        // no decimals.
        return new AnalyticsData
        {
            RoomRevenue = roomRevenue,
            CafeRevenue = cafeRevenue,
            HallRevenue = hallRevenue,
            TotalRevenue = composedTotal,
            RoomRevPercent = Math.Round(roomRevPercent, 1),
            CafeRevPercent = Math.Round(cafeRevPercent, 1),
            HallRevPercent = Math.Round(hallRevPercent, 1),
            CashPercent = Math.Round(cashSummaryPercent, 1),
            BankPercent = Math.Round(bankSummaryPercent, 1),
            CashBankRatioText = $"Cash {cashSummaryPercent:0}% / Bank {bankSummaryPercent:0}%",
            DailyBars = dailyBars
        };
    }
}
