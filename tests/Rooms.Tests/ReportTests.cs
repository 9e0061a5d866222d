/*
 * Each test builds data in the fresh seeded database that TestDb provides and writes a report PDF
 * through ReportService. It then reads each page's text back with PdfPig and checks for the
 * expected names, headings and amounts. Ledger, statement and summary data come from Post, which
 * sends one debit and one credit to AccountingService as a journal voucher.
 */
using Rooms.Helpers;
using Rooms.Models;
using Rooms.Services;
using UglyToad.PdfPig;

namespace Rooms.Tests;

public class ReportTests : TestDb
{
    private readonly ReportService _reports = new();
    private readonly AccountingService _accounts = new();

    /// <summary>
    /// Returns one string per page, in page order, so a caller can check a single page or join them
    /// all to search the whole document.
    /// </summary>
    private static List<string> PageTexts(string path)
    {
        using var pdf = PdfDocument.Open(path);
        return pdf.GetPages().Select(p => p.Text).ToList();
    }

    /// <summary>
    /// Posts a balanced voucher that debits one account and credits another with the same amount;
    /// each name must match exactly one seeded account.
    /// </summary>
    private void Post(string drAccount, string crAccount, decimal amount, DateTime date, string narration) =>
        _accounts.PostVoucher(new JournalVoucher
        {
            VoucherType = "Journal",
            VoucherDate = date,
            Narration = narration,
            Entries =
            {
                new JournalEntry { AccountId = AccountId(drAccount), DrAmount = amount },
                new JournalEntry { AccountId = AccountId(crAccount), CrAmount = amount }
            }
        });

    [Fact]
    public void InvoicePdfCarriesTheCompanyTheItemsAndTheNetAmount()
    {
        var settings = SettingsManager.Load();
        settings.CompanyName = "Lakeview Inn";
        settings.InvoiceFooter = "Thank you";
        SettingsManager.Save(settings);
        var bookings = new BookingService();
        var invoices = new InvoiceService();
        var guest = bookings.SaveGuest(new Guest { Name = "Meera Shah", Mobile = "9811122233" });
        var booking = bookings.CreateBooking(new Booking
        {
            GuestId = guest.Id, RoomId = bookings.GetAllRooms().First(r => r.RoomNumber == "301").Id,
            CheckIn = DateTime.Today, CheckOut = DateTime.Today.AddDays(3), ExtraBeds = 0
        });
        var invoice = invoices.GetInvoiceById(invoices.GenerateInvoiceFromBooking(booking.Id).Id);

        var pages = PageTexts(_reports.GenerateInvoicePdf(invoice));

        // Assert.Single also requires the whole invoice to fit on one page.
        var text = Assert.Single(pages);
        Assert.Contains("LAKEVIEW INN", text);
        Assert.Contains($"Invoice No: {invoice.InvoiceNo}", text);
        Assert.Contains("Guest: Meera Shah", text);
        Assert.Contains("Room 301 (Suite) - 3 Night(s)", text);
        Assert.Contains($"Net Amount:", text);
        // Three nights in room 301 with no extra beds are expected to net 15000, formatted with N2
        // in the current culture.
        Assert.Contains(15000m.ToString("N2"), text);
        Assert.Contains("Thank you", text);
    }

    [Fact]
    public void LedgerPdfIsWrittenForAnAccountWhoseNameHasASlash()
    {
        const string name = "GST / VAT Input Tax Credit";
        // A single debit of 180 to the slashed account, credited to Cash, gives a closing balance
        // of 180 Dr for the window from yesterday to today.
        Post(name, "Cash", 180, DateTime.Today, "GST on linen purchase");
        var (entries, closing, type) = _accounts.GetLedger(AccountId(name), DateTime.Today.AddDays(-1), DateTime.Today);

        var text = string.Join("\n", PageTexts(_reports.GenerateLedgerPdf(AccountId(name), DateTime.Today.AddDays(-1), DateTime.Today, name, entries, closing, type)));

        Assert.Contains($"Account: {name}", text);
        Assert.Contains("GST on linen purchase", text);
        Assert.Contains($"Closing Balance: ₹ {180m:N2} Dr", text);
    }

    [Fact]
    public void StatementsAndDailySummaryCarryTheirTotals()
    {
        var today = DateTime.Today;
        // Income is 5000 plus 60 cafe sales of 10, so 5600, and expense is 1200, so net profit is
        // 5600 - 1200 = 4400; 62 vouchers are posted in all.
        Post("Cash", "Room Booking Income", 5000, today, "Room rent");
        Post("Laundry Expense", "Cash", 1200, today, "Laundry bill");
        for (int i = 0; i < 60; i++)
            Post("Cash", "Cafe Revenue", 10, today, $"Cafe sale {i + 1}");

        var statements = string.Join("\n", PageTexts(_reports.GenerateFinancialStatementsPdf(today.AddDays(-1), today.AddDays(1))));
        Assert.Contains($"NET PROFIT: ₹ {4400m:N2}", statements);
        Assert.Contains($"₹ {5600m:N2}", statements);

        var summary = PageTexts(_reports.GenerateDailySummaryPdf(today.AddDays(-1), today.AddDays(1)));
        Assert.Contains($"₹ {5600m:N2}", summary[0]);
        Assert.Contains($"₹ {1200m:N2}", summary[0]);
        Assert.Contains("Transactions List (62 records)", summary[0]);
    }
}
