/*
 * Covers guest search and history and party hall bookings through BookingService, InvoiceService
 * and AccountingService on the TestDb database. Hall bookings are made through BookHall and
 * checked for time-slot clashes. They are then billed into an invoice less their advance and
 * completed by paying the balance, with each step's ledger effect read back as an account balance.
 */
using Rooms.Models;
using Rooms.Services;

namespace Rooms.Tests;

public class HallAndGuestTests : TestDb
{
    private readonly BookingService _bookings = new();
    private readonly InvoiceService _invoices = new();
    private readonly AccountingService _accounts = new();

    /// <summary>
    /// Charges 15000 for the hall and 3000 for decoration with no catering, so invoices made from
    /// these bookings total 18000.
    /// </summary>
    private PartyHallBooking BookHall(int guestId, string hall, DateTime date, int fromHour, int toHour, decimal advance = 0) =>
        _bookings.CreateHallBooking(new PartyHallBooking
        {
            GuestId = guestId, HallName = hall, EventDate = date, EventType = "Wedding",
            FromTime = TimeSpan.FromHours(fromHour), ToTime = TimeSpan.FromHours(toHour), GuestCount = 120,
            HallCharges = 15000, DecorationCharges = 3000, CateringCharges = null, AdvanceAmount = advance
        });

    [Fact]
    public void GuestSearchFindsByNameMobileAndStayDatesAndShowsTheirHistory()
    {
        var asha = _bookings.SaveGuest(new Guest { Name = "Asha Rao", Mobile = "9800000001", IdProofNumber = "AAD-1" });
        var ravi = _bookings.SaveGuest(new Guest { Name = "Ravi Kumar", Mobile = "9700000002" });
        var room = _bookings.GetAllRooms().First();
        _bookings.CreateBooking(new Booking { GuestId = asha.Id, RoomId = room.Id, CheckIn = new DateTime(2026, 3, 5), CheckOut = new DateTime(2026, 3, 7) });
        BookHall(ravi.Id, "Main Hall", new DateTime(2026, 5, 1), 10, 14);

        Assert.Equal("Asha Rao", Assert.Single(_bookings.SearchGuests("Asha")).Name);
        Assert.Equal("Ravi Kumar", Assert.Single(_bookings.SearchGuests("97000")).Name);
        // The date filters match guests by stay or event dates. A range covering the room stay
        // finds only its guest, and a later start with no end finds only the hall guest.
        Assert.Equal("Asha Rao", Assert.Single(_bookings.SearchGuests("", new DateTime(2026, 3, 1), new DateTime(2026, 3, 31))).Name);
        Assert.Equal("Ravi Kumar", Assert.Single(_bookings.SearchGuests("", new DateTime(2026, 4, 1), null)).Name);

        var stay = Assert.Single(_bookings.GetGuestStayHistory(asha.Id));
        Assert.Equal(room.RoomNumber, stay.Room!.RoomNumber);
        Assert.Equal("Main Hall", Assert.Single(_bookings.GetGuestHallHistory(ravi.Id)).HallName);
        Assert.Empty(_bookings.GetGuestHallHistory(asha.Id));
    }

    [Fact]
    public void HallSlotsClashOnlyOnTheSameHallAndDayAndTheInvoiceLessAdvanceCompletesIt()
    {
        var guest = _bookings.SaveGuest(new Guest { Name = "Neha Gupta" });
        var day = DateTime.Today.AddDays(10);
        var booking = BookHall(guest.Id, "Main Hall", day, 10, 14, advance: 5000);

        Assert.StartsWith("PH", booking.BookingNo);
        Assert.False(_bookings.IsHallTimeSlotAvailable("Main Hall", day, TimeSpan.FromHours(13), TimeSpan.FromHours(16)));
        // The booked slot runs from 10 to 14. A request from 13 overlaps it, one starting at 14
        // does not, and another hall is free at the same hours.
        Assert.True(_bookings.IsHallTimeSlotAvailable("Main Hall", day, TimeSpan.FromHours(14), TimeSpan.FromHours(16)));
        Assert.True(_bookings.IsHallTimeSlotAvailable("Garden Hall", day, TimeSpan.FromHours(10), TimeSpan.FromHours(14)));
        // Passing the booking's own Id leaves it out of the clash check, so an existing booking
        // can keep its slot when edited.
        Assert.True(_bookings.IsHallTimeSlotAvailable("Main Hall", day, TimeSpan.FromHours(10), TimeSpan.FromHours(14), booking.Id));
        Assert.Equal(5000, _accounts.GetAccountBalance(AccountId("Cash")));

        var invoice = _invoices.GenerateInvoiceFromHallBooking(booking.Id);
        // Only two items are billed because the null catering charge adds no line. 18000 less the
        // 5000 advance leaves 13000 due.
        Assert.Equal(2, _invoices.GetInvoiceById(invoice.Id).Items.Count);
        Assert.Equal(18000, invoice.NetAmount);
        Assert.Equal(13000, invoice.BalanceDue);

        _invoices.AddPayment(invoice.Id, 13000, "Cash", "", "", null);
        // Paying the balance completes the hall booking, and the full 18000 sits as a credit on
        // Party Hall Income, shown as negative.
        Assert.Equal("Completed", _bookings.GetAllHallBookings().Single().Status);
        Assert.Equal(-18000, _accounts.GetAccountBalance(AccountId("Party Hall Income")));
    }
}
