/*
 * Builds PDF reports with QuestPDF and writes each one to the system temp folder. The reports are
 * invoices, a ledger statement, a two-page set of financial statements and a daily summary. Each
 * generator returns the file's path, which OpenPdf can then pass to the shell. Every generator
 * loads settings through SettingsManager and lays out A4 pages with 40-point margins through
 * QuestPDF's header, content and footer slots. The invoice path works out party details once in
 * GenerateInvoicePdf and splits layout into ComposeHeader and ComposeContent. The statement
 * reports get their figures from a new AccountingService, except the ledger, whose rows the caller
 * supplies.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Rooms.Models;
using Rooms.Helpers;
using System.IO;

namespace Rooms.Services;

/// <summary>
/// Holds no instance state. Each method works only from its arguments, freshly loaded settings and,
/// for statements, a new AccountingService, so one instance can produce any number of reports.
/// </summary>
public class ReportService
{
    /// <summary>
    /// A static constructor runs once, before the first instance is created or any static member is
    /// used. That puts the license setting in place before any Document.Create call in this class.
    /// </summary>
    static ReportService()
    {
        // Set community license
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
    }

    /// <summary>
    /// Renders synchronously and returns the path only after the file is written. The file name is
    /// built from InvoiceNo alone, so generating the same invoice again writes to the same temp
    /// path.
    /// </summary>
    public string GenerateInvoicePdf(Invoice invoice)
    {
        // Determine Party details
        string partyLabel = invoice.IsCafe ? "Customer" : (invoice.PartyHallBookingId.HasValue ? "Organizer / Guest" : (invoice.BookingId.HasValue ? "Guest" : "Client / Customer"));
        // The label above tests IsCafe first, then a hall booking id, then a room booking id. For
        // example, an invoice with both a hall and a room booking id is labelled "Organizer /
        // Guest". The name comes from DisplayCustomerName whichever branch is taken.
        string partyName = invoice.DisplayCustomerName;
        // The room-booking guest's mobile is tried first, then the hall guest's. With neither, the
        // empty string makes ComposeContent leave out the mobile line.
        string partyMobile = invoice.Booking?.Guest?.Mobile ?? invoice.PartyHallBooking?.Guest?.Mobile ?? "";
        // Unlike the label, this chain checks the room before IsCafe. A room on the booking wins,
        // then the hall name, and only then the cafe or project text. Only a hall booking whose
        // HallName is null or empty leaves this blank, which drops the details line.
        string roomInfo = invoice.Booking?.Room != null 
            ? $"Room {invoice.Booking.Room.RoomNumber} ({invoice.Booking.Room.RoomType})" 
            : (invoice.PartyHallBooking != null ? invoice.PartyHallBooking.HallName : (invoice.IsCafe ? "Cafe / POS Billing" : "Project Billing"));

        // The file goes to the current user's temp folder with no subfolder. The caller gets the
        // full path back and decides whether to open, move or delete it.
        string filePath = Path.Combine(Path.GetTempPath(), $"Invoice_{invoice.InvoiceNo}.pdf");

        // Settings are loaded on every call and captured by the header, content and footer lambdas
        // below.
        var settings = SettingsManager.Load();

        // Document.Create only records the layout description. The lambdas run while GeneratePdf
        // lays out the pages and writes the file, all before this method returns.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(40);
                // Any text without its own size inherits 10 points from here; the ledger and
                // statement reports use 9.
                page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Arial"));

                // The header slot is drawn again on every page the content spills onto, so the
                // company block and invoice title appear on each page of a long invoice.
                page.Header()
                    .Element(c => ComposeHeader(c, settings, invoice));

                page.Content()
                    .Element(content => ComposeContent(content, invoice, partyLabel, partyName, partyMobile, roomInfo, settings));

                // CurrentPageNumber and TotalPages are filled in by the library during layout. The
                // footer therefore reads "<InvoiceFooter> | Page 2 of 3" without this code
                // counting pages.
                page.Footer()
                    .AlignCenter()
                    .Text(x =>
                    {
                        x.Span($"{settings.InvoiceFooter} | Page ");
                        x.CurrentPageNumber();
                        x.Span(" of ");
                        x.TotalPages();
                    });
            });
        })
        .GeneratePdf(filePath);

        return filePath;
    }

    /// <summary>
    /// Draws a single row with an optional logo, the company details and the document title,
    /// followed by a rule. The title uses the same precedence as the party label in
    /// GenerateInvoicePdf, so a hall invoice gets both "HALL INVOICE" and "Organizer / Guest".
    /// </summary>
    void ComposeHeader(IContainer container, AppSettings settings, Invoice invoice)
    {
        string headerTitle = invoice.IsCafe ? "CAFE INVOICE" : (invoice.PartyHallBookingId.HasValue ? "HALL INVOICE" : (invoice.BookingId.HasValue ? "HOTEL INVOICE" : "PROJECT INVOICE"));

        container.Column(col =>
        {
            col.Item().Row(row =>
            {
                // Logo
                if (!string.IsNullOrEmpty(settings.LogoPath))
                {
                    // A relative LogoPath is resolved through FileHelper. The logo is drawn only
                    // if the resolved file exists; otherwise the row has just the details and
                    // title parts.
                    string logoAbsPath = FileHelper.GetAbsolutePath(settings.LogoPath);
                    if (System.IO.File.Exists(logoAbsPath))
                    {
                        // If the image call throws, the exception is discarded and the header goes
                        // on with the company details.
                        try
                        {
                            row.ConstantItem(55).PaddingRight(10).Image(logoAbsPath);
                        }
                        catch { }
                    }
                }

                // RelativeItem takes whatever width is left after the fixed 55-point logo item,
                // when present, and the 150-point title item.
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text(settings.CompanyName.ToUpper()).FontSize(16).Bold().FontColor("#1A6B8A");
                    c.Item().Text(settings.CompanyAddress).FontSize(9).FontColor("#555555");
                    c.Item().Text($"Phone: {settings.CompanyContact} | Email: {settings.CompanyEmail}").FontSize(8.5f).FontColor("#777777");
                    // The tax-id line appears only when CompanyGstin is set, and its caption comes
                    // from TaxIdLabel rather than being fixed.
                    if (!string.IsNullOrEmpty(settings.CompanyGstin))
                    {
                        c.Item().Text($"{settings.TaxIdLabel}: {settings.CompanyGstin}").FontSize(8.5f).FontColor("#777777").Bold();
                    }
                });

                row.ConstantItem(150).AlignRight().Column(c =>
                {
                    c.Item().Text(headerTitle).FontSize(16).Bold().FontColor("#1A6B8A");
                });
            });

            // This rule sits in the repeated header, so it separates the header from the content
            // on every page.
            col.Item().PaddingTop(5).LineHorizontal(1).LineColor("#1A6B8A");
        });
    }

    /// <summary>
    /// Stacks five blocks, 10 points apart: invoice and party details, the item table, the totals,
    /// an optional payment history and optional terms. Every figure is printed as stored on the
    /// invoice and nothing is recomputed here. SubTotal, NetAmount, PaidAmount and BalanceDue must
    /// already be consistent with Items and Payments.
    /// </summary>
    void ComposeContent(IContainer container, Invoice invoice, string partyLabel, string partyName, string partyMobile, string roomInfo, AppSettings settings)
    {
        container.Column(col =>
        {
            col.Spacing(10);

            col.Item().Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text($"Invoice No: {invoice.InvoiceNo}").Bold();
                    c.Item().Text($"Date: {invoice.InvoiceDate:dd-MMM-yyyy}");
                    // Picks one of three font colours: one for exactly "Paid", one for exactly
                    // "PartialPaid", and a third for any other status string, including null.
                    c.Item().Text($"Status: {invoice.Status}").FontColor(invoice.Status == "Paid" ? "#27AE60" : (invoice.Status == "PartialPaid" ? "#E67E22" : "#E74C3C"));
                });

                row.RelativeItem().Column(c =>
                {
                    c.Item().Text($"{partyLabel}: {partyName}").Bold();
                    // A whitespace-only mobile is treated like an empty one and leaves out the
                    // line.
                    if (!string.IsNullOrWhiteSpace(partyMobile))
                    {
                        c.Item().Text($"Mobile: {partyMobile}");
                    }
                    if (!string.IsNullOrEmpty(roomInfo))
                    {
                        c.Item().Text($"Category/Details: {roomInfo}");
                    }
                    // The check-in/out and event-date lines depend only on whether those
                    // navigation objects are loaded, not on IsCafe or on which label was chosen.
                    if (invoice.Booking != null)
                    {
                        c.Item().Text($"Check-In: {invoice.Booking.CheckIn:dd-MMM-yyyy}");
                        c.Item().Text($"Check-Out: {invoice.Booking.CheckOut:dd-MMM-yyyy}");
                    }
                    if (invoice.PartyHallBooking != null)
                    {
                        c.Item().Text($"Event Date: {invoice.PartyHallBooking.EventDate:dd-MMM-yyyy}");
                    }
                });
            });

            col.Item().Table(table =>
            {
                // Relative columns split the width left after the constant one. On A4, about 595
                // points wide, the 40-point margins leave about 515 points; minus 30 that gives
                // 485. Description takes 4 of 8 shares (about 242) and each amount column takes
                // 1.5 shares (about 91).
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(30); // #
                    columns.RelativeColumn(4);  // Desc
                    columns.RelativeColumn(1);  // Qty
                    columns.RelativeColumn(1.5f); // Rate
                    columns.RelativeColumn(1.5f); // Amount
                });

                // Table header cells are drawn again at the top of each page the table continues
                // onto.
                table.Header(header =>
                {
                    header.Cell().Background("#1A6B8A").Padding(5).Text("#").FontColor(Colors.White).Bold();
                    header.Cell().Background("#1A6B8A").Padding(5).Text("Description").FontColor(Colors.White).Bold();
                    header.Cell().Background("#1A6B8A").Padding(5).AlignRight().Text("Qty").FontColor(Colors.White).Bold();
                    header.Cell().Background("#1A6B8A").Padding(5).AlignRight().Text("Rate (₹)").FontColor(Colors.White).Bold();
                    header.Cell().Background("#1A6B8A").Padding(5).AlignRight().Text("Amount (₹)").FontColor(Colors.White).Bold();
                });

                // The counter both numbers the rows from 1 and drives the striping. Row 1 is odd,
                // so it gets the second background in the test, row 2 the first, and so on.
                int i = 1;
                // An empty Items list leaves the table with only its header row; the totals below
                // still print.
                foreach (var item in invoice.Items)
                {
                    string bg = i % 2 == 0 ? "#F8F8F8" : "#FFFFFF";
                    table.Cell().Background(bg).Padding(5).Text(i.ToString());
                    table.Cell().Background(bg).Padding(5).Text(item.Description);
                    // Qty, Rate and Amount are printed as stored, using N2, which groups digits
                    // and shows two decimals in the current culture (1234.5 shows as 1,234.50).
                    // Amount is not recomputed from Qty times Rate.
                    table.Cell().Background(bg).Padding(5).AlignRight().Text(item.Qty.ToString("N2"));
                    table.Cell().Background(bg).Padding(5).AlignRight().Text(item.Rate.ToString("N2"));
                    table.Cell().Background(bg).Padding(5).AlignRight().Text(item.Amount.ToString("N2"));
                    i++;
                }
            });

            // AlignRight shrinks the totals column to its fixed 150 + 100 point rows and pushes it
            // to the right edge of the content area.
            col.Item().AlignRight().Column(totals =>
            {
                totals.Item().Row(r =>
                {
                    r.ConstantItem(150).Text("Sub Total:").Bold();
                    r.ConstantItem(100).AlignRight().Text($"₹ {invoice.SubTotal:N2}");
                });

                // The discount and tax rows are added only for positive amounts, so an invoice
                // with no discount or no tax shows neither row.
                if (invoice.DiscountAmount > 0)
                {
                    totals.Item().Row(r =>
                    {
                        r.ConstantItem(150).Text("Discount:");
                        r.ConstantItem(100).AlignRight().Text($"₹ {invoice.DiscountAmount:N2}").FontColor("#E74C3C");
                    });
                }

                if (invoice.TaxAmount > 0)
                {
                    totals.Item().Row(r =>
                    {
                        // With a positive TaxPercent the label includes it: a TaxPercent of 5
                        // gives "Tax (5% <TaxMode>):". Otherwise only the mode is shown, which
                        // covers tax entered as a plain amount.
                        string taxLabel = invoice.TaxPercent > 0 ? $"Tax ({invoice.TaxPercent:G}% {invoice.TaxMode}):" : $"Tax ({invoice.TaxMode}):";
                        r.ConstantItem(150).Text(taxLabel);
                        r.ConstantItem(100).AlignRight().Text($"₹ {invoice.TaxAmount:N2}");
                    });
                }

                // This rule separates the adjustments from the Net, Paid and Balance rows, which
                // always print, even when zero.
                totals.Item().LineHorizontal(0.5f);

                totals.Item().Row(r =>
                {
                    r.ConstantItem(150).Text("Net Amount:").Bold().FontSize(12);
                    r.ConstantItem(100).AlignRight().Text($"₹ {invoice.NetAmount:N2}").Bold().FontSize(12);
                });

                totals.Item().Row(r =>
                {
                    r.ConstantItem(150).Text("Paid Amount:").FontColor("#27AE60");
                    r.ConstantItem(100).AlignRight().Text($"₹ {invoice.PaidAmount:N2}").FontColor("#27AE60");
                });

                totals.Item().Row(r =>
                {
                    r.ConstantItem(150).Text("Balance Due:").FontColor("#E74C3C").Bold();
                    r.ConstantItem(100).AlignRight().Text($"₹ {invoice.BalanceDue:N2}").FontColor("#E74C3C").Bold();
                });
            });

            // Payment History if any
            if (invoice.Payments?.Count > 0)
            {
                // Reached only when Payments is non-null and non-empty. For a null list, ?. yields
                // null and null > 0 is false, so both cases skip the whole section.
                col.Item().Text("Payment History").Bold().FontSize(11);
                col.Item().Table(pt =>
                {
                    pt.ColumnsDefinition(c =>
                    {
                        // Widths are in a 2:1:1:2 ratio across the full content width, giving Date
                        // and Reference twice the room of Mode and Amount.
                        c.RelativeColumn(2);
                        c.RelativeColumn(1);
                        c.RelativeColumn(1);
                        c.RelativeColumn(2);
                    });
                    pt.Header(h =>
                    {
                        h.Cell().Background("#E8E8E8").Padding(4).Text("Date").Bold();
                        h.Cell().Background("#E8E8E8").Padding(4).Text("Mode").Bold();
                        h.Cell().Background("#E8E8E8").Padding(4).AlignRight().Text("Amount").Bold();
                        h.Cell().Background("#E8E8E8").Padding(4).Text("Reference").Bold();
                    });
                    foreach (var p in invoice.Payments)
                    {
                        pt.Cell().Padding(4).Text(p.PaymentDate.ToString("dd-MMM-yyyy"));
                        pt.Cell().Padding(4).Text(p.PaymentMode);
                        pt.Cell().Padding(4).AlignRight().Text($"₹ {p.Amount:N2}");
                        // A payment without a reference shows "-" instead of an empty cell.
                        pt.Cell().Padding(4).Text(p.ReferenceNo ?? "-");
                    }
                });
            }

            // The terms block and its separating rule appear only when InvoiceTerms is set. They
            // come last in the column, so on a long invoice they follow the totals onto the final
            // page.
            if (!string.IsNullOrEmpty(settings.InvoiceTerms))
            {
                col.Item().PaddingTop(15).LineHorizontal(0.5f).LineColor("#E2E8F0");
                col.Item().PaddingTop(5).Column(terms =>
                {
                    terms.Item().Text("Terms & Conditions").FontSize(8.5f).Bold().FontColor("#4A5568");
                    terms.Item().Text(settings.InvoiceTerms).FontSize(7.5f).FontColor("#718096");
                });
            }
        });
    }

    /// <summary>
    /// Does nothing when the path does not exist, so no error reaches the caller for a missing
    /// file.
    /// </summary>
    public void OpenPdf(string filePath)
    {
        if (System.IO.File.Exists(filePath))
        {
            // UseShellExecute lets the operating system open the PDF with its associated viewer
            // instead of trying to run the file as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            });
        }
    }

    /// <summary>
    /// Prints the caller's ledger entries in the order given. The running Balance and BalanceType
    /// on each entry, and the closing figures, are worked out elsewhere and only formatted here.
    /// </summary>
    public string GenerateLedgerPdf(int accountId, DateTime fromDate, DateTime toDate, string accountName, System.Collections.Generic.List<AccountingService.LedgerEntry> entries, decimal closingBalance, string closingType)
    {
        // Spaces and every character a file name cannot hold, such as "/", become "_". The name
        // carries the start date but not the end date, so two statements for the same account and
        // start date overwrite each other.
        string safeName = string.Join("_", accountName.Split(Path.GetInvalidFileNameChars().Append(' ').ToArray()));
        // With the split above, "Cash A/c" becomes "Cash_A_c". Consecutive bad characters each add
        // an underscore, so "A / B" gives "A___B".
        string filePath = Path.Combine(Path.GetTempPath(), $"Ledger_{safeName}_{fromDate:yyyyMMdd}.pdf");
        var settings = SettingsManager.Load();

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(40);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                // The account and period sit in the repeated header, so every page of a long
                // statement says whose ledger it is and for which period.
                page.Header().Column(col =>
                {
                    col.Item().Text(settings.SoftwareName.ToUpper()).FontSize(10).Bold().FontColor("#777777");
                    col.Item().Text("LEDGER STATEMENT").FontSize(16).Bold().FontColor("#1A6B8A");
                    col.Item().Text($"Account: {accountName}").Bold();
                    col.Item().Text($"Period: {fromDate:dd-MMM-yyyy} to {toDate:dd-MMM-yyyy}");
                    col.Item().LineHorizontal(1).LineColor("#1A6B8A");
                });

                page.Content().Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        // The two fixed 80-point columns take 160 of the roughly 515-point content
                        // width. The remaining 355 are split 3:1:1:1, so Narration gets about 177
                        // and each amount column about 59.
                        c.ConstantColumn(80);
                        c.ConstantColumn(80);
                        c.RelativeColumn(3);
                        c.RelativeColumn(1);
                        c.RelativeColumn(1);
                        c.RelativeColumn(1);
                    });

                    table.Header(h =>
                    {
                        // The header cells come from this array and fill the columns in order. Its
                        // six labels must stay in step with the six column definitions, or cells
                        // would wrap into the next row.
                        foreach (var t in new[] { "Date", "Voucher No", "Narration", "Dr (₹)", "Cr (₹)", "Balance" })
                        {
                            h.Cell().Background("#1A6B8A").Padding(4).Text(t).FontColor(Colors.White).Bold();
                        }
                    });

                    // The striping counter starts at 1, so the first entry takes the second
                    // background in the test below.
                    int r = 1;
                    foreach (var e in entries)
                    {
                        string bg = r % 2 == 0 ? "#F8F8F8" : "#FFFFFF";
                        table.Cell().Background(bg).Padding(4).Text(e.Date.ToString("dd-MMM-yy"));
                        table.Cell().Background(bg).Padding(4).Text(e.VoucherNo);
                        table.Cell().Background(bg).Padding(4).Text(e.Narration);
                        // Only positive Dr and Cr amounts print. A zero or negative value leaves
                        // the cell blank, so an entry with one side set shows a single amount.
                        table.Cell().Background(bg).Padding(4).AlignRight().Text(e.Dr > 0 ? e.Dr.ToString("N2") : "");
                        table.Cell().Background(bg).Padding(4).AlignRight().Text(e.Cr > 0 ? e.Cr.ToString("N2") : "");
                        // The balance is followed by its BalanceType text, so the side is shown as
                        // a word rather than by a sign.
                        table.Cell().Background(bg).Padding(4).AlignRight().Text($"{e.Balance:N2} {e.BalanceType}");
                        r++;
                    }
                });

                // The closing balance is in the page footer, which is drawn on every page, so each
                // page of the statement shows the same final figure.
                page.Footer().AlignRight().Text($"Closing Balance: ₹ {closingBalance:N2} {closingType}").Bold();
            });
        })
        .GeneratePdf(filePath);

        return filePath;
    }

    /// <summary>
    /// Fetches four datasets up front. Profit and loss and receipts and payments cover fromDate to
    /// toDate, while the balance sheet and trial balance are taken as at toDate. The two pages that
    /// follow print them.
    /// </summary>
    public string GenerateFinancialStatementsPdf(DateTime fromDate, DateTime toDate)
    {
        // A new service is created for each call; the four queries then run one after another
        // before any layout starts.
        var acct = new AccountingService();
        var pnl = acct.GetProfitAndLoss(fromDate, toDate);
        var bs = acct.GetBalanceSheet(toDate);
        var tb = acct.GetTrialBalance(toDate);
        var rp = acct.GetReceiptsPayments(fromDate, toDate);
        var settings = SettingsManager.Load();

        // Both dates appear in the file name, so different periods produce separate files, while
        // repeating the same period reuses the path.
        string filePath = Path.Combine(Path.GetTempPath(), $"FinancialStatements_{fromDate:yyyyMMdd}_to_{toDate:yyyyMMdd}.pdf");

        // Two page descriptors are added. Each can overflow onto more pages, and TotalPages in
        // both footers counts every page of the document.
        Document.Create(container =>
        {
            // Page 1: P&L and Balance Sheet
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(40);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                page.Header().Column(col =>
                {
                    col.Item().Text(settings.SoftwareName.ToUpper()).FontSize(10).Bold().FontColor("#777777");
                    col.Item().Text("FINANCIAL STATEMENTS").FontSize(18).Bold().FontColor("#1A6B8A");
                    col.Item().Text($"Period: {fromDate:dd-MMM-yyyy} to {toDate:dd-MMM-yyyy}");
                    col.Item().LineHorizontal(1.5f).LineColor("#1A6B8A");
                });

                page.Content().Column(col =>
                {
                    col.Spacing(20);

                    // P&L Table
                    col.Item().Text("1. Profit & Loss Statement").FontSize(13).Bold().FontColor("#1A6B8A");
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(3);
                            c.RelativeColumn(1);
                            c.RelativeColumn(3);
                            c.RelativeColumn(1);
                        });

                        table.Header(h =>
                        {
                            h.Cell().Background("#27AE60").Padding(4).Text("Income Accounts").Bold().FontColor(Colors.White);
                            h.Cell().Background("#27AE60").Padding(4).AlignRight().Text("Amount").Bold().FontColor(Colors.White);
                            h.Cell().Background("#E74C3C").Padding(4).Text("Expense Accounts").Bold().FontColor(Colors.White);
                            h.Cell().Background("#E74C3C").Padding(4).AlignRight().Text("Amount").Bold().FontColor(Colors.White);
                        });

                        // Income and expense lists are printed side by side. With 5 income and 3
                        // expense items, 5 rows are drawn and the last two have empty expense
                        // cells. All four cells are still emitted for every row, because the table
                        // fills cells left to right and skipping one would shift the grid.
                        int maxRows = Math.Max(pnl.IncomeItems.Count, pnl.ExpenseItems.Count);
                        for (int i = 0; i < maxRows; i++)
                        {
                            var inc = i < pnl.IncomeItems.Count ? pnl.IncomeItems[i] : null;
                            var exp = i < pnl.ExpenseItems.Count ? pnl.ExpenseItems[i] : null;
                            // This index starts at 0, so the first row takes the first background,
                            // unlike the 1-based counters in the invoice and ledger.
                            string bg = i % 2 == 0 ? "#F9F9F9" : "#FFFFFF";
                            
                            table.Cell().Background(bg).Padding(4).Text(inc?.AccountName ?? "");
                            table.Cell().Background(bg).Padding(4).AlignRight().Text(inc != null ? inc.Amount.ToString("N2") : "");
                            table.Cell().Background(bg).Padding(4).Text(exp?.AccountName ?? "");
                            table.Cell().Background(bg).Padding(4).AlignRight().Text(exp != null ? exp.Amount.ToString("N2") : "");
                        }

                        // Sub-totals row
                        table.Cell().Background("#EAF9EA").Padding(4).Text("Total Income").Bold();
                        // Totals come from the profit and loss result, not from summing the
                        // printed rows.
                        table.Cell().Background("#EAF9EA").Padding(4).AlignRight().Text($"₹ {pnl.TotalIncome:N2}").Bold();
                        table.Cell().Background("#FDF2F0").Padding(4).Text("Total Expenses").Bold();
                        table.Cell().Background("#FDF2F0").Padding(4).AlignRight().Text($"₹ {pnl.TotalExpenses:N2}").Bold();
                    });

                    // A zero net profit counts as non-negative and takes the same colour as a
                    // profit.
                    col.Item().AlignRight().Text($"NET PROFIT: ₹ {pnl.NetProfit:N2}").Bold().FontSize(11)
                        .FontColor(pnl.NetProfit >= 0 ? "#27AE60" : "#E74C3C");

                    // Balance Sheet Table
                    col.Item().LineHorizontal(0.5f).LineColor("#CCCCCC");
                    col.Item().Text("2. Balance Sheet").FontSize(13).Bold().FontColor("#1A6B8A");
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(3);
                            c.RelativeColumn(1);
                            c.RelativeColumn(3);
                            c.RelativeColumn(1);
                        });

                        table.Header(h =>
                        {
                            h.Cell().Background("#1A6B8A").Padding(4).Text("Assets").Bold().FontColor(Colors.White);
                            h.Cell().Background("#1A6B8A").Padding(4).AlignRight().Text("Amount").Bold().FontColor(Colors.White);
                            h.Cell().Background("#34495E").Padding(4).Text("Liabilities & Equity").Bold().FontColor(Colors.White);
                            h.Cell().Background("#34495E").Padding(4).AlignRight().Text("Amount").Bold().FontColor(Colors.White);
                        });

                        // One extra row is reserved for retained profit after the liabilities.
                        // With 3 assets and 5 liabilities, 6 rows are drawn and row 5 holds
                        // retained profit. With 7 assets and 2 liabilities, 7 rows are drawn: row
                        // 2 holds retained profit and rows 3 to 6 have blank right-hand cells.
                        int maxRows = Math.Max(bs.AssetItems.Count, bs.LiabilityItems.Count + 1); // +1 for retained profit row
                        for (int i = 0; i < maxRows; i++)
                        {
                            var asset = i < bs.AssetItems.Count ? bs.AssetItems[i] : null;
                            var lia = i < bs.LiabilityItems.Count ? bs.LiabilityItems[i] : null;
                            string bg = i % 2 == 0 ? "#F9F9F9" : "#FFFFFF";

                            table.Cell().Background(bg).Padding(4).Text(asset?.AccountName ?? "");
                            table.Cell().Background(bg).Padding(4).AlignRight().Text(asset != null ? asset.Amount.ToString("N2") : "");

                            // Exactly one right-hand branch runs per row, each emitting two cells,
                            // which keeps four cells per row.
                            if (lia != null)
                            {
                                table.Cell().Background(bg).Padding(4).Text(lia.AccountName);
                                table.Cell().Background(bg).Padding(4).AlignRight().Text(lia.Amount.ToString("N2"));
                            }
                            else if (i == bs.LiabilityItems.Count)
                            {
                                // Retained profit row
                                table.Cell().Background(bg).Padding(4).Text("Retained Profit (P&L)").Italic();
                                // The figure is the balance sheet's own NetProfit as at toDate,
                                // which can differ from the period profit printed above.
                                table.Cell().Background(bg).Padding(4).AlignRight().Text(bs.NetProfit.ToString("N2")).Italic();
                            }
                            else
                            {
                                // Empty filler cells keep the two-cell width on the right after
                                // both the liabilities and the retained-profit row have been used.
                                table.Cell().Background(bg).Padding(4).Text("");
                                table.Cell().Background(bg).Padding(4).Text("");
                            }
                        }

                        table.Cell().Background("#EAF4F9").Padding(4).Text("Total Assets").Bold();
                        table.Cell().Background("#EAF4F9").Padding(4).AlignRight().Text($"₹ {bs.TotalAssets:N2}").Bold();
                        table.Cell().Background("#EAF4F9").Padding(4).Text("Total Liabilities & Profit").Bold();
                        // Both totals are read from the balance sheet result. The sums of the rows
                        // above are not compared with them here.
                        table.Cell().Background("#EAF4F9").Padding(4).AlignRight().Text($"₹ {bs.TotalEquityLiabilities:N2}").Bold();
                    });
                });

                // The footer repeats the software name and a page count that runs across both page
                // descriptors.
                page.Footer().AlignCenter().Text(x =>
                {
                    x.Span(settings.SoftwareName + " | Page ");
                    x.CurrentPageNumber();
                    x.Span(" of ");
                    x.TotalPages();
                });
            });

            // Page 2: Trial Balance & Receipts/Payments
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(40);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                // The heading shows only toDate because the trial balance is taken as at that
                // date. The receipts and payments section below still covers the whole period.
                page.Header().Column(col =>
                {
                    col.Item().Text(settings.SoftwareName.ToUpper()).FontSize(10).Bold().FontColor("#777777");
                    col.Item().Text("TRIAL BALANCE & CASH STATEMENT").FontSize(16).Bold().FontColor("#1A6B8A");
                    col.Item().Text($"As of Date: {toDate:dd-MMM-yyyy}");
                    col.Item().LineHorizontal(1.5f).LineColor("#1A6B8A");
                });

                page.Content().Column(col =>
                {
                    col.Spacing(20);

                    // Trial Balance
                    col.Item().Text("3. Trial Balance Statement").FontSize(13).Bold().FontColor("#1A6B8A");
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(3);
                            c.RelativeColumn(2);
                            c.RelativeColumn(1.5f);
                            c.RelativeColumn(1.5f);
                        });

                        table.Header(h =>
                        {
                            h.Cell().Background("#1A6B8A").Padding(4).Text("Account Name").Bold().FontColor(Colors.White);
                            h.Cell().Background("#1A6B8A").Padding(4).Text("Group").Bold().FontColor(Colors.White);
                            h.Cell().Background("#1A6B8A").Padding(4).AlignRight().Text("Debit (₹)").Bold().FontColor(Colors.White);
                            h.Cell().Background("#1A6B8A").Padding(4).AlignRight().Text("Credit (₹)").Bold().FontColor(Colors.White);
                        });

                        int r = 1;
                        // Unlike the other tables, these totals are summed here from the printed
                        // rows. For example, rows with Dr 100 and Cr 100 on two accounts give
                        // totals of 100.00 on each side.
                        decimal tDr = 0, tCr = 0;
                        foreach (var item in tb)
                        {
                            string bg = r % 2 == 0 ? "#F9F9F9" : "#FFFFFF";
                            table.Cell().Background(bg).Padding(4).Text(item.AccountName);
                            table.Cell().Background(bg).Padding(4).Text(item.GroupName);
                            // As in the ledger, only positive debit and credit amounts print; a
                            // zero or negative value leaves its cell blank.
                            table.Cell().Background(bg).Padding(4).AlignRight().Text(item.DrAmount > 0 ? item.DrAmount.ToString("N2") : "");
                            table.Cell().Background(bg).Padding(4).AlignRight().Text(item.CrAmount > 0 ? item.CrAmount.ToString("N2") : "");
                            tDr += item.DrAmount;
                            tCr += item.CrAmount;
                            r++;
                        }

                        table.Cell().Background("#EAF4F9").Padding(4).Text("TOTAL").Bold();
                        table.Cell().Background("#EAF4F9").Padding(4).Text("");
                        table.Cell().Background("#EAF4F9").Padding(4).AlignRight().Text($"₹ {tDr:N2}").Bold();
                        table.Cell().Background("#EAF4F9").Padding(4).AlignRight().Text($"₹ {tCr:N2}").Bold();
                    });

                    // Receipts & Payments
                    col.Item().LineHorizontal(0.5f).LineColor("#CCCCCC");
                    col.Item().Text("4. Receipts & Payments Statement").FontSize(13).Bold().FontColor("#1A6B8A");
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(3);
                            c.RelativeColumn(1);
                            c.RelativeColumn(3);
                            c.RelativeColumn(1);
                        });

                        table.Header(h =>
                        {
                            h.Cell().Background("#27AE60").Padding(4).Text("Receipts").Bold().FontColor(Colors.White);
                            h.Cell().Background("#27AE60").Padding(4).AlignRight().Text("Amount").Bold().FontColor(Colors.White);
                            h.Cell().Background("#E74C3C").Padding(4).Text("Payments").Bold().FontColor(Colors.White);
                            h.Cell().Background("#E74C3C").Padding(4).AlignRight().Text("Amount").Bold().FontColor(Colors.White);
                        });

                        // The opening balance takes its own four-cell row before the loop, with
                        // the payments side left blank, so it never shifts the receipts and
                        // payments pairing.
                        table.Cell().Padding(4).Text("Opening Balance (Cash & Bank)").Italic();
                        table.Cell().Padding(4).AlignRight().Text(rp.OpeningCashBank.ToString("N2")).Italic();
                        table.Cell().Padding(4).Text("");
                        table.Cell().Padding(4).Text("");

                        // The same side-by-side pairing as profit and loss: the longer list sets
                        // the row count and the shorter side gets empty cells.
                        int maxRows = Math.Max(rp.Receipts.Count, rp.Payments.Count);
                        for (int i = 0; i < maxRows; i++)
                        {
                            var inc = i < rp.Receipts.Count ? rp.Receipts[i] : null;
                            var exp = i < rp.Payments.Count ? rp.Payments[i] : null;
                            string bg = i % 2 == 0 ? "#F9F9F9" : "#FFFFFF";

                            table.Cell().Background(bg).Padding(4).Text(inc?.AccountName ?? "");
                            table.Cell().Background(bg).Padding(4).AlignRight().Text(inc != null ? inc.Amount.ToString("N2") : "");
                            table.Cell().Background(bg).Padding(4).Text(exp?.AccountName ?? "");
                            table.Cell().Background(bg).Padding(4).AlignRight().Text(exp != null ? exp.Amount.ToString("N2") : "");
                        }

                        // Sub-totals row
                        table.Cell().Background("#EAF9EA").Padding(4).Text("Total Receipts").Bold();
                        table.Cell().Background("#EAF9EA").Padding(4).AlignRight().Text($"₹ {rp.TotalReceipts:N2}").Bold();
                        table.Cell().Background("#FDF2F0").Padding(4).Text("Total Payments").Bold();
                        table.Cell().Background("#FDF2F0").Padding(4).AlignRight().Text($"₹ {rp.TotalPayments:N2}").Bold();
                    });

                    // The closing figure is read from the receipts and payments result rather than
                    // computed here from opening balance plus receipts minus payments.
                    col.Item().AlignRight().Text($"CLOSING BALANCE (CASH & BANK): ₹ {rp.ClosingCashBank:N2}").Bold().FontSize(10)
                        .FontColor("#1A6B8A");
                });

                page.Footer().AlignCenter().Text(x =>
                {
                    x.Span(settings.SoftwareName + " | Page ");
                    x.CurrentPageNumber();
                    x.Span(" of ");
                    x.TotalPages();
                });
            });
        })
        .GeneratePdf(filePath);

        return filePath;
    }

    /// <summary>
    /// Prints the summary cards and every transaction item from GetDailySummary for the range. The
    /// four headline amounts come straight from the report object.
    /// </summary>
    public string GenerateDailySummaryPdf(DateTime fromDate, System.DateTime toDate)
    {
        var acct = new AccountingService();
        var report = acct.GetDailySummary(fromDate, toDate);
        var settings = SettingsManager.Load();

        // Both dates form the file name, so the same range always reuses the same temp path.
        string filePath = Path.Combine(Path.GetTempPath(), $"DailySummary_{fromDate:yyyyMMdd}_to_{toDate:yyyyMMdd}.pdf");

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(40);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                page.Header().Column(col =>
                {
                    col.Item().Text(settings.SoftwareName.ToUpper()).FontSize(10).Bold().FontColor("#777777");
                    col.Item().Text("DAILY SUMMARY REPORT").FontSize(18).Bold().FontColor("#1A6B8A");
                    col.Item().Text($"Period: {fromDate:dd-MMM-yyyy} to {toDate:dd-MMM-yyyy}");
                    col.Item().LineHorizontal(1.5f).LineColor("#1A6B8A");
                });

                page.Content().Column(col =>
                {
                    col.Spacing(15);

                    // Summary row at the top
                    col.Item().Table(table =>
                    {
                        // Four equal columns and exactly four card cells fill a single row, giving
                        // each figure a quarter of the width.
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(1);
                            c.RelativeColumn(1);
                            c.RelativeColumn(1);
                            c.RelativeColumn(1);
                        });

                        table.Cell().Background("#F4FAF4").Padding(8).Column(card =>
                        {
                            card.Item().Text("Total Income").FontSize(8).Bold().FontColor("#2E7D32");
                            card.Item().Text($"₹ {report.TotalIncome:N2}").FontSize(13).Bold().FontColor("#2E7D32");
                        });

                        table.Cell().Background("#FCF5F5").Padding(8).Column(card =>
                        {
                            card.Item().Text("Total Expenses").FontSize(8).Bold().FontColor("#C62828");
                            card.Item().Text($"₹ {report.TotalExpenses:N2}").FontSize(13).Bold().FontColor("#C62828");
                        });

                        table.Cell().Background("#F5F6FC").Padding(8).Column(card =>
                        {
                            card.Item().Text("Asset Purchases").FontSize(8).Bold().FontColor("#283593");
                            card.Item().Text($"₹ {report.TotalAssetPurchases:N2}").FontSize(13).Bold().FontColor("#283593");
                        });

                        // One sign test picks both the background and the text colour. A zero net
                        // change counts as non-negative.
                        table.Cell().Background(report.NetCashBankChange >= 0 ? "#F4FAF6" : "#FDF2F0").Padding(8).Column(card =>
                        {
                            card.Item().Text("Net Change").FontSize(8).Bold().FontColor(report.NetCashBankChange >= 0 ? "#27AE60" : "#C62828");
                            card.Item().Text($"₹ {report.NetCashBankChange:N2}").FontSize(13).Bold().FontColor(report.NetCashBankChange >= 0 ? "#27AE60" : "#C62828");
                        });
                    });

                    col.Item().LineHorizontal(0.5f).LineColor("#CCCCCC");
                    // The record count shown is the report's TotalTransactionsCount, not the
                    // number of rows drawn from Items.
                    col.Item().Text($"Transactions List ({report.TotalTransactionsCount} records)").FontSize(12).Bold().FontColor("#1A6B8A");

                    // Transactions Table
                    col.Item().Table(table =>
                    {
                        // Shares total 12.5, so Particulars gets 3.4/12.5 of the width, about 140
                        // of the roughly 515 points.
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(1.2f); // Date
                            c.RelativeColumn(1.2f); // Voucher No
                            c.RelativeColumn(1.2f); // Category
                            c.RelativeColumn(3.4f); // Particulars
                            c.RelativeColumn(1f);   // Mode
                            c.RelativeColumn(1.5f); // Income
                            c.RelativeColumn(1.5f); // Expense
                            c.RelativeColumn(1.5f); // Asset Buy
                        });

                        table.Header(h =>
                        {
                            h.Cell().Background("#1A6B8A").Padding(5).Text("Date").Bold().FontColor(Colors.White);
                            h.Cell().Background("#1A6B8A").Padding(5).Text("Voucher No").Bold().FontColor(Colors.White);
                            h.Cell().Background("#1A6B8A").Padding(5).Text("Category").Bold().FontColor(Colors.White);
                            h.Cell().Background("#1A6B8A").Padding(5).Text("Particulars").Bold().FontColor(Colors.White);
                            h.Cell().Background("#1A6B8A").Padding(5).Text("Mode").Bold().FontColor(Colors.White);
                            h.Cell().Background("#1A6B8A").Padding(5).AlignRight().Text("Income").Bold().FontColor(Colors.White);
                            h.Cell().Background("#1A6B8A").Padding(5).AlignRight().Text("Expense").Bold().FontColor(Colors.White);
                            h.Cell().Background("#1A6B8A").Padding(5).AlignRight().Text("Asset Buy").Bold().FontColor(Colors.White);
                        });

                        // Striping uses the 0-based index, so the first item takes the first
                        // background.
                        for (int i = 0; i < report.Items.Count; i++)
                        {
                            var item = report.Items[i];
                            string bg = i % 2 == 0 ? "#F9F9F9" : "#FFFFFF";

                            table.Cell().Background(bg).Padding(4).Text(item.Date.ToString("dd-MMM-yyyy"));
                            table.Cell().Background(bg).Padding(4).Text(item.VoucherNo);
                            table.Cell().Background(bg).Padding(4).Text(item.Category).Bold();
                            table.Cell().Background(bg).Padding(4).Text(item.Particulars);
                            table.Cell().Background(bg).Padding(4).Text(item.Mode);
                            // Each amount column prints only a positive value, so a typical item
                            // fills just one of Income, Expense or Asset Buy.
                            table.Cell().Background(bg).Padding(4).AlignRight().Text(item.IncomeAmount > 0 ? item.IncomeAmount.ToString("N2") : "");
                            table.Cell().Background(bg).Padding(4).AlignRight().Text(item.ExpenseAmount > 0 ? item.ExpenseAmount.ToString("N2") : "");
                            table.Cell().Background(bg).Padding(4).AlignRight().Text(item.AssetPurchaseAmount > 0 ? item.AssetPurchaseAmount.ToString("N2") : "");
                        }
                    });
                });

                // Unlike the other reports, this footer text is fixed and does not come from
                // settings.
                page.Footer().AlignCenter().Text(x =>
                {
                    x.Span("Generated dynamically via Jalsazo | Page ");
                    x.CurrentPageNumber();
                    x.Span(" of ");
                    x.TotalPages();
                });
            });
        })
        .GeneratePdf(filePath);

        // Returns the temp path just written; OpenPdf can be called with it to show the file.
        return filePath;
    }
}
