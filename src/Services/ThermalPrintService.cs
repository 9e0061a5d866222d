/*
 * Builds a sales receipt as a WPF FlowDocument sized for a narrow roll printer and sends it to a
 * print queue without showing a dialog. PrintInvoice loads settings once per call. It derives page
 * width, paddings and font sizes from whether the paper setting equals "58mm". It then appends
 * blocks in a fixed order (header, bill details, item table, totals, footer) with CreateDivider
 * rows between sections. Any exception raised while building or printing is caught and shown as a
 * warning box, not passed to the caller.
 */
using System;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Rooms.Helpers;
using Rooms.Models;

namespace Rooms.Services
{
    public static class ThermalPrintService
    {
        public static void PrintInvoice(Invoice invoice)
        {
            // A null invoice returns before the try block, so nothing prints and no message
            // appears.
            if (invoice == null) return;
            try
            {
                // Settings are read on every call, so a changed paper size, printer name or footer
                // applies to the next receipt.
                var settings = SettingsManager.Load();

                // Configure paper overall character and point sizing for 58mm / 80mm
                bool is58mm = settings.PosThermalPaperSize == "58mm";
                
                // Printable width: 80mm is ~72mm (272 units at 96dpi), 58mm is ~48mm (181 units)
                double pageWidth = is58mm ? 185 : 258;
                // is58mm is true only for the exact string "58mm"; null, "80mm" or any other text
                // or casing takes the 80mm sizes.
                double padLeft = 4;
                double padRight = is58mm ? 10 : 14;
                
                // Font scales
                double titleSize = is58mm ? 13 : 15;
                double baseSize = is58mm ? 9 : 10;
                // itemSize becomes the document default and also sizes the bill info, table and
                // dividers; baseSize is for the smaller centred header and footer lines.
                double itemSize = is58mm ? 9.5 : 10.5;
                // totalSize is applied only to the Net Amount span in the summary.
                double totalSize = is58mm ? 11.5 : 12.5;

                // ColumnWidth equals the content width, which keeps the text in one column: 258 -
                // 4 - 14 = 240 units for 80mm, and 185 - 4 - 10 = 171 for 58mm.
                var document = new FlowDocument
                {
                    PageWidth = pageWidth,
                    PagePadding = new Thickness(padLeft, 6, padRight, 6),
                    ColumnWidth = pageWidth - padLeft - padRight
                };

                // Set default font family style to monospace for a classic receipt feel
                document.DefaultTextStyle(itemSize, Brushes.Black);

                // 1. Header (Company Name)
                var title = new Paragraph(new Run(settings.CompanyName.ToUpper()))
                {
                    FontSize = titleSize,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 3)
                };
                document.Blocks.Add(title);

                // Company Address
                if (!string.IsNullOrEmpty(settings.CompanyAddress))
                {
                    var addr = new Paragraph(new Run(settings.CompanyAddress))
                    {
                        FontSize = baseSize,
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 2)
                    };
                    document.Blocks.Add(addr);
                }

                // Company Contact / Email
                if (!string.IsNullOrEmpty(settings.CompanyContact) || !string.IsNullOrEmpty(settings.CompanyEmail))
                {
                    // With only a contact this gives "Ph: <contact>", with only an email just the
                    // email, and with both "Ph: <contact> | <email>"; the separator is added only
                    // when text already exists.
                    string contactStr = "";
                    if (!string.IsNullOrEmpty(settings.CompanyContact)) contactStr += $"Ph: {settings.CompanyContact}";
                    if (!string.IsNullOrEmpty(settings.CompanyEmail)) contactStr += (contactStr == "" ? "" : " | ") + settings.CompanyEmail;

                    var contact = new Paragraph(new Run(contactStr))
                    {
                        FontSize = baseSize,
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 2)
                    };
                    document.Blocks.Add(contact);
                }

                // GSTIN
                if (!string.IsNullOrEmpty(settings.CompanyGstin))
                {
                    // The printed prefix comes from the TaxIdLabel setting, while the value always
                    // comes from CompanyGstin.
                    var gst = new Paragraph(new Run($"{settings.TaxIdLabel}: {settings.CompanyGstin}"))
                    {
                        FontSize = baseSize,
                        FontWeight = FontWeights.Bold,
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 4)
                    };
                    document.Blocks.Add(gst);
                }

                // Divider line
                document.Blocks.Add(CreateDivider(is58mm, itemSize));

                // 2. Bill Info
                var info = new Paragraph
                {
                    FontSize = itemSize,
                    Margin = new Thickness(0, 2, 0, 2),
                    LineHeight = itemSize * 1.35
                };
                // Bill details share one paragraph, and each line ends with "\n" inside a run, so
                // the paragraph's LineHeight sets the spacing between them.
                info.Inlines.Add(new Bold(new Run("Bill No: ")));
                info.Inlines.Add(new Run($"{invoice.InvoiceNo}\n"));
                // hh with tt gives a 12-hour clock, so 14:05 prints as 02:05 PM; month and AM/PM
                // text follow the current culture.
                info.Inlines.Add(new Run($"Date: {invoice.InvoiceDate:dd-MMM-yyyy hh:mm tt}\n"));

                // Booking is checked first, so when both Booking and PartyHallBooking are set only
                // room details print; a null Room or Guest leaves the text after its label empty.
                if (invoice.Booking != null)
                {
                    info.Inlines.Add(new Run($"Room: {invoice.Booking.Room?.RoomNumber} | Guest: {invoice.Booking.Guest?.Name}\n"));
                    info.Inlines.Add(new Run("Type: Room Charge\n"));
                }
                else if (invoice.PartyHallBooking != null)
                {
                    info.Inlines.Add(new Run($"Hall: {invoice.PartyHallBooking.HallName} | Guest: {invoice.PartyHallBooking.Guest?.Name}\n"));
                    info.Inlines.Add(new Run("Type: Hall Charge\n"));
                }
                else
                {
                    // For a walk-in sale the mode comes from the first payment in collection
                    // order, and "Cash" is shown when there are no payments or that mode is null.
                    string modeStr = invoice.Payments.FirstOrDefault()?.PaymentMode ?? "Cash";
                    info.Inlines.Add(new Run("Guest: Walk-In Guest\n"));
                    info.Inlines.Add(new Run($"Payment Mode: {modeStr}\n"));
                }
                document.Blocks.Add(info);

                document.Blocks.Add(CreateDivider(is58mm, itemSize));

                // 3. Line Items Table
                var table = new Table
                {
                    CellSpacing = 0,
                    Margin = new Thickness(0, 2, 0, 2),
                    FontSize = itemSize
                };

                // Define Table Columns for 4 columns: Item, Qty, Rate, Total
                table.Columns.Add(new TableColumn { Width = new GridLength(2.4, GridUnitType.Star) }); // Item Name
                // Star widths share the content width in proportion to a total of 5.8 stars; at
                // 240 units Item gets about 99, Qty about 27, Rate about 52 and Total about 62.
                table.Columns.Add(new TableColumn { Width = new GridLength(0.65, GridUnitType.Star) }); // Qty
                table.Columns.Add(new TableColumn { Width = new GridLength(1.25, GridUnitType.Star) }); // Rate
                table.Columns.Add(new TableColumn { Width = new GridLength(1.5, GridUnitType.Star) });  // Amount

                var headerRowGroup = new TableRowGroup();
                // Header and item rows go into the same row group, in order, so the header is
                // simply the first row.
                table.RowGroups.Add(headerRowGroup);

                var headerRow = new TableRow();
                headerRow.Cells.Add(new TableCell(new Paragraph(new Run("Item")) { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 1, 0, 1) }));
                headerRow.Cells.Add(new TableCell(new Paragraph(new Run("Qty")) { FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 1, 0, 1) }));
                headerRow.Cells.Add(new TableCell(new Paragraph(new Run("Rate")) { FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 1, 0, 1) }));
                // The 4-unit right margin on the Total column, in the header and in every item
                // row, matches the summary paragraph's right margin so the amounts end at the same
                // edge.
                headerRow.Cells.Add(new TableCell(new Paragraph(new Run("Total")) { FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 1, 4, 1) }));
                headerRowGroup.Rows.Add(headerRow);

                foreach (var item in invoice.Items)
                {
                    var row = new TableRow();
                    row.Cells.Add(new TableCell(new Paragraph(new Run(item.Description)) { Margin = new Thickness(0, 1, 0, 1) }));
                    // "0.#" shows at most one decimal (2 prints as "2", 1.26 as "1.3"), while Rate
                    // and Amount always show two decimals with no thousands separator, unlike the
                    // N2 totals below.
                    row.Cells.Add(new TableCell(new Paragraph(new Run(item.Qty.ToString("0.#"))) { TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 1, 0, 1) }));
                    row.Cells.Add(new TableCell(new Paragraph(new Run(item.Rate.ToString("0.00"))) { TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 1, 0, 1) }));
                    row.Cells.Add(new TableCell(new Paragraph(new Run(item.Amount.ToString("0.00"))) { TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 1, 4, 1) }));
                    headerRowGroup.Rows.Add(row);
                }

                document.Blocks.Add(table);
                document.Blocks.Add(CreateDivider(is58mm, itemSize));

                // 4. Summary Block
                var summary = new Paragraph
                {
                    FontSize = itemSize,
                    TextAlignment = TextAlignment.Right,
                    Margin = new Thickness(0, 2, 4, 2),
                    LineHeight = itemSize * 1.4
                };

                summary.Inlines.Add(new Run($"Sub Total:  {invoice.SubTotal:N2}\n"));
                // The tax line appears only when TaxAmount is positive; G format prints 18 as
                // "18%", and a zero percent with a positive amount shows only the mode.
                if (invoice.TaxAmount > 0)
                {
                    string taxLabel = invoice.TaxPercent > 0
                        ? $"Tax ({invoice.TaxPercent:G}% {invoice.TaxMode})"
                        : $"Tax ({invoice.TaxMode})";
                    summary.Inlines.Add(new Run($"{taxLabel}:  +{invoice.TaxAmount:N2}\n"));
                }
                // Zero or negative discounts print no line, so the summary shows only the
                // adjustments that apply.
                if (invoice.DiscountAmount > 0)
                {
                    summary.Inlines.Add(new Run($"Discount:  -{invoice.DiscountAmount:N2}\n"));
                }

                // Wrapping the bold run in a Span enlarges only this line without starting a new
                // paragraph, and its "\n" keeps the line separate.
                var grandTotal = new Bold(new Run($"Net Amount:  {invoice.NetAmount:N2}\n"));
                summary.Inlines.Add(new Span(grandTotal) { FontSize = totalSize });

                summary.Inlines.Add(new Run($"Paid Amount:  {invoice.PaidAmount:N2}\n"));
                // A balance of zero or less is omitted; a positive balance is printed bold and
                // red.
                if (invoice.BalanceDue > 0)
                {
                    summary.Inlines.Add(new Bold(new Run($"Balance Due:  {invoice.BalanceDue:N2}\n")) { Foreground = Brushes.Red });
                }

                document.Blocks.Add(summary);

                document.Blocks.Add(CreateDivider(is58mm, itemSize));

                // 5. Footer
                var footer = new Paragraph(new Run(string.IsNullOrEmpty(settings.InvoiceFooter) ? "Thank you! Visit again." : settings.InvoiceFooter))
                {
                    // When InvoiceFooter is null or empty, a fixed thank-you line is printed
                    // instead.
                    FontSize = baseSize,
                    FontStyle = FontStyles.Italic,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 5, 0, 0)
                };
                document.Blocks.Add(footer);

                // The dialog is never shown, and PrintDocument sends the job straight to whatever
                // queue the dialog holds.
                var printDialog = new PrintDialog();
                
                // With no printer name, or a name that returns no queue or no longer exists, the
                // dialog keeps its default queue and the receipt goes to the system default printer.
                if (!string.IsNullOrEmpty(settings.PosPrinterName))
                {
                    var server = new LocalPrintServer();
                    // Only PrintQueueException is caught here; any other failure in the lookup
                    // reaches the outer catch, so the receipt does not print and a warning is
                    // shown.
                    try
                    {
                        var printQueue = server.GetPrintQueue(settings.PosPrinterName);
                        if (printQueue != null)
                        {
                            printDialog.PrintQueue = printQueue;
                        }
                    }
                    catch (PrintQueueException) { } // A printer that no longer exists
                }

                // Print directly without showing the print dialog
                printDialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "POS Invoice " + invoice.InvoiceNo);
            }
            catch (Exception ex)
            {
                // The box is modal, and afterwards the method returns normally, so callers cannot
                // tell that printing failed.
                MessageBox.Show("Failed to print thermal receipt:\n" + ex.Message, "Print Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The divider is a centred run of hyphens, 22 for 58mm and 29 for 80mm, so its printed
        /// length depends on the font size passed in. A new paragraph is built on each call because
        /// a WPF block can belong to only one parent.
        /// </summary>
        private static Paragraph CreateDivider(bool is58mm, double fontSize)
        {
            var p = new Paragraph
            {
                Margin = new Thickness(0, 1, 0, 1),
                TextAlignment = TextAlignment.Center,
                FontSize = fontSize,
                Foreground = Brushes.Black
            };
            int dashes = is58mm ? 22 : 29;
            p.Inlines.Add(new Run(new string('-', dashes)));
            return p;
        }

        private static void DefaultTextStyle(this FlowDocument doc, double size, Brush color)
        {
            // The comma-separated family name is a fallback list: Consolas is used where it is
            // installed, otherwise Courier New.
            doc.FontFamily = new FontFamily("Consolas, Courier New");
            doc.FontSize = size;
            doc.Foreground = color;
        }
    }
}
