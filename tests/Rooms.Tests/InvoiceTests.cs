/*
 * Checks invoice totals, tax, discounts, payments and their ledger postings. InvoiceTests builds
 * room invoices from a two-night booking after setting the default tax through SettingsManager.
 * CafeSaleTests saves cafe orders through SavePOSInvoice, paid at once, paid later or charged to a
 * room booking. The tests expect balances as debit minus credit, so income and tax accounts show
 * negative.
 */
using Rooms.Helpers;
using Rooms.Models;
using Rooms.Services;

namespace Rooms.Tests;

public class InvoiceTests : TestDb
{
    private readonly BookingService _bookings = new();
    private readonly InvoiceService _invoices = new();
    private readonly AccountingService _accounts = new();

    /// <summary>
    /// Books the first room at 1500 a day for two nights, giving a 3000 subtotal, and returns only
    /// the booking Id.
    /// </summary>
    private int TwoNightBooking(decimal advance)
    {
        var guest = _bookings.SaveGuest(new Guest { Name = "Ravi Kumar" });
        var room = _bookings.GetAllRooms().First(r => r.RatePerDay == 1500m);
        return _bookings.CreateBooking(new Booking
        {
            GuestId = guest.Id, RoomId = room.Id, CheckIn = DateTime.Today, CheckOut = DateTime.Today.AddDays(2),
            AdvanceAmount = advance
        }).Id;
    }

    /// <summary>
    /// Saves the default tax rate and mode that the next booking invoice picks up.
    /// </summary>
    private static void TaxSettings(decimal rate, string mode)
    {
        var settings = SettingsManager.Load();
        settings.DefaultTaxRate = rate;
        settings.DefaultTaxMode = mode;
        SettingsManager.Save(settings);
    }

    [Fact]
    public void BookingInvoiceChargesNightsWithExclusiveTaxLessAdvanceAndAPaymentSettlesIt()
    {
        TaxSettings(12, "Exclusive");
        var invoice = _invoices.GenerateInvoiceFromBooking(TwoNightBooking(advance: 500));

        Assert.Equal(3000m, invoice.SubTotal);
        // Exclusive tax adds 12% of 3000 = 360 for a net of 3360. The 500 advance leaves 2860 due
        // and marks the invoice PartialPaid.
        Assert.Equal(360m, invoice.TaxAmount);
        Assert.Equal(3360m, invoice.NetAmount);
        Assert.Equal(2860m, invoice.BalanceDue);
        Assert.Equal("PartialPaid", invoice.Status);

        _invoices.AddPayment(invoice.Id, 1430m, "UPI", "TXN1", "", null);
        _invoices.AddPayment(invoice.Id, 1430m, "UPI", "TXN2", "", null);

        var paid = _invoices.GetInvoiceById(invoice.Id);
        Assert.Equal("Paid", paid.Status);
        Assert.Equal(0m, paid.BalanceDue);
        Assert.Equal(2, paid.Payments.Count);
        // The two UPI payments of 1430 settle the 2860 and land in Bank Account. The receivable
        // returns to 0, and the 360 tax sits as a credit shown as -360.
        Assert.Equal(0m, _accounts.GetAccountBalance(AccountId("Accounts Receivable")));
        Assert.Equal(2860m, _accounts.GetAccountBalance(AccountId("Bank Account")));
        Assert.Equal(-360m, _accounts.GetAccountBalance(AccountId("GST / VAT Output Tax Payable")));
    }

    [Fact]
    public void InclusiveTaxIsTakenOutOfTheNightsAndNotAdded()
    {
        TaxSettings(12, "Inclusive");
        var invoice = _invoices.GenerateInvoiceFromBooking(TwoNightBooking(advance: 0));

        Assert.Equal(3000m, invoice.NetAmount);
        // Inclusive tax is taken out of the 3000 (3000 - 3000 / 1.12 ≈ 321.43), so the net stays
        // at 3000.
        Assert.Equal(321.43m, Math.Round(invoice.TaxAmount, 2));
        Assert.Equal("Unpaid", invoice.Status);
        // Generating again for the same booking returns the existing invoice instead of making a
        // second one.
        Assert.Equal(invoice.Id, _invoices.GenerateInvoiceFromBooking(invoice.BookingId!.Value).Id);
    }

    [Fact]
    public void UpdatedTaxAndDiscountRecomputeTheTotalsAndTheStatus()
    {
        TaxSettings(0, "Exclusive");
        var invoice = _invoices.GenerateInvoiceFromBooking(TwoNightBooking(advance: 500));

        _invoices.ApplyTaxAndDiscount(invoice.Id, 18, "Exclusive", 100);
        var exclusive = _invoices.GetInvoiceById(invoice.Id);
        // Tax is 18% of the full 3000 = 540, and the 100 discount comes off after it: 3000 + 540 -
        // 100 = 3440, less the 500 advance leaves 2940.
        Assert.Equal((540m, 3440m, 2940m, "PartialPaid"), (exclusive.TaxAmount, exclusive.NetAmount, exclusive.BalanceDue, exclusive.Status));

        _invoices.ApplyTaxAndDiscount(invoice.Id, 12, "Inclusive", 2500);
        var inclusive = _invoices.GetInvoiceById(invoice.Id);
        // Inclusive 12% of 3000 is again 321.43. The 2500 discount brings the net to 500, which
        // the 500 advance settles, so the status turns Paid.
        Assert.Equal((321.43m, 500m, 0m, "Paid"), (Math.Round(inclusive.TaxAmount, 2), inclusive.NetAmount, inclusive.BalanceDue, inclusive.Status));
    }
}

public class CafeSaleTests : TestDb
{
    private readonly BookingService _bookings = new();
    private readonly InvoiceService _invoices = new();
    private readonly AccountingService _accounts = new();

    /// <summary>
    /// Builds a POS order with one two-unit line and one cash payment for the paid amount. A
    /// bookingId charges the order to that room.
    /// </summary>
    private static Invoice Order(decimal net, decimal paid, int? bookingId = null) => new()
    {
        BookingId = bookingId, SubTotal = net, NetAmount = net, PaidAmount = paid, TaxMode = "Exclusive",
        Items = { new InvoiceItem { Description = "Cappuccino", Qty = 2, Rate = net / 2, Amount = net } },
        Payments = { new Payment { Amount = paid, PaymentMode = "Cash" } }
    };

    [Fact]
    public void PaidCafeOrderIsSettledAndBookedToCafeRevenue()
    {
        var sale = Order(240, 240);
        _invoices.SavePOSInvoice(sale);

        var saved = _invoices.GetInvoiceById(sale.Id);
        Assert.True(saved.IsCafe);
        Assert.Equal("Paid", saved.Status);
        Assert.Equal(240, Assert.Single(saved.Payments).Amount);
        // The paid order is credited to Cafe Revenue, shown as -240, and debited to Cash.
        Assert.Equal(-240, _accounts.GetAccountBalance(AccountId("Cafe Revenue")));
        Assert.Equal(240, _accounts.GetAccountBalance(AccountId("Cash")));
    }

    [Fact]
    public void CafeOrderChargedToARoomIsBilledOnTheRoomInvoice()
    {
        var guest = _bookings.SaveGuest(new Guest { Name = "Kiran Das" });
        var booking = _bookings.CreateBooking(new Booking
        {
            GuestId = guest.Id, RoomId = _bookings.GetAllRooms().First(r => r.RatePerDay == 1500m).Id,
            CheckIn = DateTime.Today, CheckOut = DateTime.Today.AddDays(1)
        });
        var sale = Order(240, 0, booking.Id);
        _invoices.SavePOSInvoice(sale);
        Assert.Equal("Unpaid", _invoices.GetInvoiceById(sale.Id).Status);

        var roomInvoice = _invoices.GenerateInvoiceFromBooking(booking.Id);

        // The net of 1740 is one night at 1500 plus the 240 order, with no tax added. The order
        // appears as a line naming its invoice number and is then marked Paid itself.
        Assert.Equal(1740, roomInvoice.NetAmount);
        Assert.Contains(_invoices.GetInvoiceById(roomInvoice.Id).Items, i => i.Description.Contains(sale.InvoiceNo) && i.Amount == 240);
        Assert.Equal("Paid", _invoices.GetInvoiceById(sale.Id).Status);
    }

    [Fact]
    public void PaymentTakenLaterOnACafeOrderIsBookedToCafeRevenue()
    {
        var sale = Order(240, 0);
        _invoices.SavePOSInvoice(sale);

        _invoices.AddPayment(sale.Id, 240, "Cash", "", "", null);

        Assert.Equal("Paid", _invoices.GetInvoiceById(sale.Id).Status);
        // A payment added later still credits Cafe Revenue and leaves no receivable behind.
        Assert.Equal(-240, _accounts.GetAccountBalance(AccountId("Cafe Revenue")));
        Assert.Equal(0, _accounts.GetAccountBalance(AccountId("Accounts Receivable")));
    }
}
