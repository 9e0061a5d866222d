/*
 * Covers BookingService room bookings: availability by date, group check-in and check-out under
 * one booking number, and cancellation with an advance refund. It also covers the dashboard
 * revenue split and the start-up sync that posts advances to the ledger. Bookings are made through
 * the Book helper, and their ledger effects are read back as AccountingService balances on the
 * same TestDb database.
 */
using Rooms.Data;
using Rooms.Models;
using Rooms.Services;

namespace Rooms.Tests;

public class BookingTests : TestDb
{
    private readonly BookingService _bookings = new();
    private readonly AccountingService _accounts = new();

    /// <summary>
    /// Creates a new guest on every call and books the room from checkIn for the given nights.
    /// Passing another booking's BookingNo puts both bookings under one number.
    /// </summary>
    private Booking Book(int roomId, DateTime checkIn, int nights, string bookingNo = "", decimal advance = 0, string advanceMode = "Cash")
    {
        var guest = _bookings.SaveGuest(new Guest { Name = "Asha Rao", Mobile = "9800000001" });
        return _bookings.CreateBooking(new Booking
        {
            BookingNo = bookingNo, GuestId = guest.Id, RoomId = roomId,
            CheckIn = checkIn, CheckOut = checkIn.AddDays(nights), AdvanceAmount = advance,
            AdvancePaymentMode = advanceMode
        });
    }

    [Fact]
    public void BookedRoomIsTakenForOverlappingDatesButFreeOnItsCheckOutDay()
    {
        var room = _bookings.GetAllRooms().First();
        var checkIn = DateTime.Today.AddDays(3);
        Book(room.Id, checkIn, 2);

        // The stay runs from checkIn to checkIn+2. A request from day 1 to day 4 overlaps it,
        // while one starting on day 2, the check-out day, does not, so the room is free on its
        // check-out day.
        Assert.DoesNotContain(_bookings.GetAvailableRooms(checkIn.AddDays(1), checkIn.AddDays(4)), r => r.Id == room.Id);
        Assert.Contains(_bookings.GetAvailableRooms(checkIn.AddDays(2), checkIn.AddDays(3)), r => r.Id == room.Id);
    }

    [Fact]
    public void GroupCheckInAndCheckOutMoveEveryBookingOfTheNumberAndTheirRooms()
    {
        var rooms = _bookings.GetAllRooms().Take(2).ToList();
        var first = Book(rooms[0].Id, DateTime.Today, 1);
        var second = Book(rooms[1].Id, DateTime.Today, 1, first.BookingNo);

        // Checking in only the first booking moves both bookings that share its number, and both
        // rooms count as occupied.
        _bookings.CheckIn(first.Id);
        Assert.All(_bookings.GetAllBookings(), b => Assert.Equal("CheckedIn", b.Status));
        Assert.Equal(2, _bookings.GetRoomStats().occupied);

        _bookings.CheckOut(first.Id);
        Assert.All(_bookings.GetAllBookings(), b => Assert.Equal("CheckedOut", b.Status));
        Assert.Equal(0, _bookings.GetRoomStats().occupied);

        var invoices = new InvoiceService();
        // Both bookings of the group bill to one invoice, so generating from either returns the
        // same Id.
        Assert.Equal(invoices.GenerateInvoiceFromBooking(first.Id).Id, invoices.GenerateInvoiceFromBooking(second.Id).Id);
    }

    [Fact]
    public void CancellingABookingWithAnAdvanceRefundsAndPostsIt()
    {
        var booking = Book(_bookings.GetAllRooms().First().Id, DateTime.Today.AddDays(1), 2, advance: 1000);
        int cash = AccountId("Cash");
        // The 1000 cash advance is posted to Cash as soon as the booking is created.
        Assert.Equal(1000, _accounts.GetAccountBalance(cash));

        var result = _bookings.CancelBooking(booking.Id, "Plans changed");

        Assert.True(result.Success);
        Assert.Equal(1000, result.RefundAmount);
        Assert.Equal("Cancelled", _bookings.GetBookingById(booking.Id)!.Status);
        // The refund reverses the advance. Cash returns to 0, the advance liability is cleared, no
        // booking income remains, and a 1000 Payment voucher records the refund.
        Assert.Equal(0, _accounts.GetAccountBalance(cash));
        Assert.Equal(0, _accounts.GetAccountBalance(AccountId("Advance From Customers")));
        Assert.Equal(0, _accounts.GetAccountBalance(AccountId("Room Booking Income")));
        Assert.Contains(_accounts.GetAllVouchers(), v => v.VoucherType == "Payment" && v.TotalAmount == 1000);
    }

    [Fact]
    public void DashboardCountsTodaysCheckInsAndSplitsCashFromBank()
    {
        var booking = Book(_bookings.GetAllRooms().First().Id, DateTime.Today, 1, advance: 1000, advanceMode: "UPI");
        _bookings.CheckIn(booking.Id);
        new InvoiceService().SavePOSInvoice(new Invoice
        {
            SubTotal = 240, NetAmount = 240, PaidAmount = 240,
            Items = { new InvoiceItem { Description = "Cappuccino", Qty = 2, Rate = 120, Amount = 240 } },
            Payments = { new Payment { Amount = 240, PaymentMode = "Cash" } }
        });

        var stats = _bookings.GetDashboardStats(DateTime.Today, DateTime.Today);

        Assert.Equal((1, 0), (stats.CheckIns, stats.CheckOuts));
        // The UPI advance counts as bank revenue and the cash cafe sale as cash revenue, 1240
        // together.
        Assert.Equal((240m, 1000m, 1240m), (stats.CashRevenue, stats.BankRevenue, stats.TotalRevenue));
    }

    [Fact]
    public void CheckedInBookingCannotBeCancelled()
    {
        var booking = Book(_bookings.GetAllRooms().First().Id, DateTime.Today, 1);
        _bookings.CheckIn(booking.Id);

        var result = _bookings.CancelBooking(booking.Id);

        Assert.False(result.Success);
        Assert.Equal("CheckedIn", _bookings.GetBookingById(booking.Id)!.Status);
    }

    [Fact]
    public void StartUpLedgerSyncPostsOnlyWhatWasNeverPosted()
    {
        var booking = Book(_bookings.GetAllRooms().First().Id, DateTime.Today.AddDays(1), 2, advance: 1000);
        // These edits go straight through the context, so no ledger posting follows them. The
        // first booking's advance changes from 1000 to 1500, and BK-OLD is added with an unposted
        // 400 advance.
        using (var db = new AppDbContext())
        {
            db.Bookings.Find(booking.Id)!.AdvanceAmount = 1500;
            var guest = db.Guests.First();
            db.Bookings.Add(new Booking { BookingNo = "BK-OLD", GuestId = guest.Id, RoomId = _bookings.GetAllRooms().Last().Id,
                CheckIn = DateTime.Today, CheckOut = DateTime.Today.AddDays(1), AdvanceAmount = 400 });
            db.SaveChanges();
        }

        DatabaseInitializer.SyncExistingPaymentsToLedger();
        DatabaseInitializer.SyncExistingPaymentsToLedger();

        // Cash of 1400 is the original 1000 plus BK-OLD's 400 posted once. The already posted
        // booking is not posted again for its raised amount, and the second sync run adds nothing.
        Assert.Equal(1400, _accounts.GetAccountBalance(AccountId("Cash")));
    }
}
