/*
 * Builds and maintains invoices for three sources: room bookings grouped by booking number, party
 * hall bookings, and cafe point-of-sale sales. Each public method opens its own AppDbContext and
 * saves before returning, so no state is shared between calls. Amounts follow one chain: items sum
 * to SubTotal, tax gives TaxAmount, then NetAmount, PaidAmount, BalanceDue and a Status of "Paid",
 * "PartialPaid" or "Unpaid". Once an invoice reaches "Paid", a linked hall booking is set to
 * "Completed". Invoice creation and payments are posted to AccountingService only after the
 * database save succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Rooms.Data;
using Rooms.Models;

namespace Rooms.Services
{
    public class InvoiceService
    {
        /// <summary>
        /// Counts every stored invoice, not just today's, adds one and appends it as four digits
        /// after the date; with 41 invoices saved the suffix is 0042. The count only moves once an
        /// invoice is saved, so the number depends on what is already in the database.
        /// </summary>
        public string GenerateInvoiceNo()
        {
            using var db = new AppDbContext();
            int count = db.Invoices.Count() + 1;
            return $"INV{DateTime.Now:yyyyMMdd}{count:D4}";
        }

        /// <summary>
        /// Builds one combined invoice for every room sharing the booking's BookingNo, plus this
        /// booking's unpaid cafe bills. It returns an existing non-cafe invoice for that booking
        /// number instead of creating another one, and throws when the booking id is unknown.
        /// </summary>
        public Invoice GenerateInvoiceFromBooking(int bookingId)
        {
            using var db = new AppDbContext();
            var booking = db.Bookings.Include(b => b.Guest).Include(b => b.Room)
                .FirstOrDefault(b => b.Id == bookingId) ?? throw new Exception("Booking not found.");

            // Check if invoice already exists for any room of this booking number
            var existing = db.Invoices.FirstOrDefault(i => i.Booking != null && i.Booking.BookingNo == booking.BookingNo && !i.IsCafe);
            // At most one non-cafe invoice exists per booking number; when one is found it is
            // returned as it is, without re-pricing or adding new cafe bills.
            if (existing != null) return existing;

            // Gather all bookings sharing the same booking number
            var groupBookings = db.Bookings.Include(b => b.Room)
                .Where(b => b.BookingNo == booking.BookingNo)
                .ToList();

            var items = new List<InvoiceItem>();
            decimal roomTotal = 0;
            decimal extraBedTotal = 0;

            foreach (var b in groupBookings)
            {
                // Actual check-in and check-out times take priority, so early or late departures
                // are billed on real stay length rather than the planned dates.
                var checkIn = b.ActualCheckIn ?? b.CheckIn;
                var checkOut = b.ActualCheckOut ?? b.CheckOut;
                // Partial days round up and the result is at least one; a stay of 1.2 days bills 2
                // nights, and a same-day or reversed stay bills 1.
                int nights = Math.Max(1, (int)Math.Ceiling((checkOut - checkIn).TotalDays));
                // A booking-level RoomRate above zero overrides the room's standard RatePerDay; if
                // both are missing the line is priced at zero.
                decimal rate = b.RoomRate > 0 ? b.RoomRate : (b.Room?.RatePerDay ?? 0);
                decimal amt = nights * rate;
                decimal bedAmt = b.ExtraBeds * (b.Room?.ExtraBedRate ?? 0);

                roomTotal += amt;
                extraBedTotal += bedAmt;

                items.Add(new InvoiceItem
                {
                    Description = $"Room {b.Room?.RoomNumber} ({b.Room?.RoomType}) - {nights} Night(s)",
                    Qty = nights,
                    Rate = rate,
                    Amount = amt
                });

                // An extra-bed line is added only when it has a cost, so rooms without extra beds
                // or without an ExtraBedRate get a single line.
                if (bedAmt > 0)
                {
                    items.Add(new InvoiceItem
                    {
                        Description = $"Extra Bed x{b.ExtraBeds} (Room {b.Room?.RoomNumber})",
                        Qty = b.ExtraBeds,
                        Rate = b.Room?.ExtraBedRate ?? 0,
                        Amount = bedAmt
                    });
                }
            }

            // Pull linked cafe invoices (billed back to booking/room)
            var cafeInvoices = db.Invoices.Include(i => i.Items)
                .Where(i => i.BookingId == bookingId && i.IsCafe && i.Status != "Paid")
                .ToList();

            // Only cafe invoices tied to this exact bookingId are pulled, not those of other rooms
            // in the group. Each becomes one line at its NetAmount and is marked paid in the same
            // context, so SaveChanges below stores the new invoice and the cafe updates together.
            foreach (var inv in cafeInvoices)
            {
                items.Add(new InvoiceItem
                {
                    Description = "Cafe Bill " + inv.InvoiceNo + " - Charged to Room",
                    Qty = 1,
                    Rate = inv.NetAmount,
                    Amount = inv.NetAmount
                });
                
                // Mark cafe invoice as paid
                inv.Status = "Paid";
                inv.PaidAmount = inv.NetAmount;
                inv.BalanceDue = 0;
            }

            // Apply tax from global settings
            var settings = Rooms.Helpers.SettingsManager.Load();
            decimal taxPercent = settings.DefaultTaxRate;
            // A blank tax mode is treated as "Exclusive"; any value other than "Exclusive" or
            // "Inclusive" yields zero tax.
            string taxMode = string.IsNullOrEmpty(settings.DefaultTaxMode) ? "Exclusive" : settings.DefaultTaxMode;

            decimal subTotal = items.Sum(i => i.Amount);
            decimal taxAmount = 0;
            // Exclusive adds tax on top: 1000 at 12% gives 120 tax and 1120 net. Inclusive
            // extracts tax already inside the price: 1000 - 1000/1.12 ≈ 107.14 tax and net stays
            // 1000.
            if (taxMode == "Exclusive" && taxPercent > 0)
                taxAmount = subTotal * (taxPercent / 100);
            else if (taxMode == "Inclusive" && taxPercent > 0)
                taxAmount = subTotal - (subTotal / (1 + taxPercent / 100));

            // Inclusive tax is never added again because it is already inside subTotal; the Max
            // keeps the net at zero or above.
            decimal netAmount = Math.Max(0, subTotal + (taxMode == "Exclusive" ? taxAmount : 0));

            // The booking's advance counts as already paid. With net 1120 and advance 500,
            // BalanceDue is 620 and Status is "PartialPaid"; an advance of 1120 or more gives
            // "Paid" with a zero or negative balance.
            var invoice = new Invoice
            {
                InvoiceNo = GenerateInvoiceNo(),
                BookingId = bookingId,
                InvoiceDate = DateTime.Now,
                Items = items,
                SubTotal = subTotal,
                TaxPercent = taxPercent,
                TaxMode = taxMode,
                TaxAmount = taxAmount,
                NetAmount = netAmount,
                PaidAmount = booking.AdvanceAmount,
                BalanceDue = netAmount - booking.AdvanceAmount,
                Status = booking.AdvanceAmount >= netAmount ? "Paid" :
                         booking.AdvanceAmount > 0 ? "PartialPaid" : "Unpaid"
            };

            db.Invoices.Add(invoice);
            // Saving first assigns the invoice its database id and makes the new invoice count
            // toward later invoice numbers before the accounting post runs.
            db.SaveChanges();

            // Post sale and advance adjustment to accounting
            AccountingService.AutoPostInvoiceSale(invoice.InvoiceNo, booking.Guest?.Name ?? "Guest", invoice.NetAmount, invoice.TaxAmount, booking.AdvanceAmount, true, false);

            // The accounting post above uses the room flag set to true and the cafe flag set to
            // false, matching AddPayment's later postings for this invoice.
            return invoice;
        }

        /// <summary>
        /// Creates the invoice for one party hall booking, throwing when the id is unknown. Calling
        /// it again returns the stored invoice and moves a still "Booked" hall to "Completed" when
        /// that invoice is already paid.
        /// </summary>
        public Invoice GenerateInvoiceFromHallBooking(int hallBookingId)
        {
            using var db = new AppDbContext();
            var hall = db.PartyHallBookings.Include(ph => ph.Guest)
                .FirstOrDefault(ph => ph.Id == hallBookingId) ?? throw new Exception("Hall booking not found.");

            // Any invoice carrying this hall booking id counts as existing, whatever its cafe
            // flag.
            var existing = db.Invoices.FirstOrDefault(i => i.PartyHallBookingId == hallBookingId);
            if (existing != null) 
            {
                // If invoice is paid but hall booking is still pending, mark it as completed
                if (existing.Status == "Paid" && hall.Status == "Booked")
                {
                    hall.Status = "Completed";
                    db.SaveChanges();
                }
                return existing;
            }

            var items = new List<InvoiceItem>
            {
                new InvoiceItem { Description = "Hall Charges - " + hall.HallName, Qty = 1, Rate = hall.HallCharges, Amount = hall.HallCharges }
            };

            // The decoration and catering charges are nullable; a null compares as not greater
            // than zero, so .Value is read only when a positive amount is present.
            if (hall.DecorationCharges > 0)
                items.Add(new InvoiceItem { Description = "Decoration Charges", Qty = 1, Rate = hall.DecorationCharges.Value, Amount = hall.DecorationCharges.Value });
            if (hall.CateringCharges > 0)
                items.Add(new InvoiceItem { Description = "Catering Charges", Qty = 1, Rate = hall.CateringCharges.Value, Amount = hall.CateringCharges.Value });

            // Tax uses the same global settings and formulas as room invoices, so both kinds of
            // invoice price tax the same way.
            var settings = Rooms.Helpers.SettingsManager.Load();
            decimal taxPercent = settings.DefaultTaxRate;
            string taxMode = string.IsNullOrEmpty(settings.DefaultTaxMode) ? "Exclusive" : settings.DefaultTaxMode;

            decimal subTotal = items.Sum(i => i.Amount);
            decimal taxAmount = 0;
            if (taxMode == "Exclusive" && taxPercent > 0)
                taxAmount = subTotal * (taxPercent / 100);
            else if (taxMode == "Inclusive" && taxPercent > 0)
                taxAmount = subTotal - (subTotal / (1 + taxPercent / 100));

            decimal netAmount = Math.Max(0, subTotal + (taxMode == "Exclusive" ? taxAmount : 0));

            var invoice = new Invoice
            {
                InvoiceNo = GenerateInvoiceNo(),
                PartyHallBookingId = hallBookingId,
                InvoiceDate = DateTime.Now,
                Items = items,
                SubTotal = subTotal,
                TaxPercent = taxPercent,
                TaxMode = taxMode,
                TaxAmount = taxAmount,
                NetAmount = netAmount,
                PaidAmount = hall.AdvanceAmount,
                BalanceDue = netAmount - hall.AdvanceAmount,
                Status = hall.AdvanceAmount >= netAmount ? "Paid" :
                         hall.AdvanceAmount > 0 ? "PartialPaid" : "Unpaid"
            };

            // The hall status change below is made before the single SaveChanges, so the invoice
            // and the "Completed" status are stored together.
            db.Invoices.Add(invoice);

            // Sync Booking status immediately if insert status is Paid
            if (invoice.Status == "Paid")
            {
                hall.Status = "Completed";
            }

            db.SaveChanges();

            // Post sale and advance adjustment to accounting
            AccountingService.AutoPostInvoiceSale(invoice.InvoiceNo, hall.Guest?.Name ?? "Guest", invoice.NetAmount, invoice.TaxAmount, hall.AdvanceAmount, false, false);

            return invoice;
        }

        /// <summary>
        /// Loads the full graph needed to display an invoice: items, payments, and the room or hall
        /// booking with its guest. Returns null when the id does not exist.
        /// </summary>
        public Invoice GetInvoiceById(int id)
        {
            using var db = new AppDbContext();
            return db.Invoices
                .Include(i => i.Items)
                .Include(i => i.Payments)
                .Include(i => i.Booking).ThenInclude(b => b.Guest)
                .Include(i => i.Booking).ThenInclude(b => b.Room)
                .Include(i => i.PartyHallBooking).ThenInclude(ph => ph.Guest)
                .FirstOrDefault(i => i.Id == id);
        }

        /// <summary>
        /// Records a payment and adds it to PaidAmount, throwing when the invoice is unknown.
        /// Amounts are not checked against the balance, so overpayment leaves a negative
        /// BalanceDue.
        /// </summary>
        public void AddPayment(int invoiceId, decimal amount, string mode, string refNo,
            string remarks, int? accountId)
        {
            using var db = new AppDbContext();
            var invoice = db.Invoices
                .Include(i => i.Booking).ThenInclude(b => b.Guest)
                .Include(i => i.PartyHallBooking).ThenInclude(ph => ph.Guest)
                .FirstOrDefault(i => i.Id == invoiceId) ?? throw new Exception("Invoice not found.");

            var payment = new Payment
            {
                InvoiceId = invoiceId,
                Amount = amount,
                PaymentMode = mode,
                PaymentDate = DateTime.Now,
                ReferenceNo = refNo,
                Remarks = remarks,
                AccountId = accountId
            };
            db.Payments.Add(payment);

            invoice.PaidAmount += amount;
            invoice.BalanceDue = invoice.NetAmount - invoice.PaidAmount;
            // This path never yields "Unpaid": a 200 payment on a 1000 balance gives
            // "PartialPaid", and reaching or passing the net gives "Paid".
            invoice.Status = invoice.BalanceDue <= 0 ? "Paid" : "PartialPaid";

            if (invoice.Status == "Paid")
            {
                // Sync party hall booking if it's linked
                if (invoice.PartyHallBookingId.HasValue)
                {
                    var hall = db.PartyHallBookings.Find(invoice.PartyHallBookingId.Value);
                    if (hall != null) hall.Status = "Completed";
                }
            }

            db.SaveChanges();

            // Post payment to accounting
            bool isRoom = invoice.BookingId.HasValue;
            // The invoice counts as a room invoice whenever it has a BookingId, which linked cafe
            // invoices also carry. Otherwise the guest name comes from the hall booking, and
            // "Guest" is used when neither gives one.
            string guestName = isRoom ? (invoice.Booking?.Guest?.Name ?? "Guest") : (invoice.PartyHallBooking?.Guest?.Name ?? "Guest");
            AccountingService.AutoPostInvoicePayment(invoice.InvoiceNo, guestName, amount, mode, isRoom, accountId, invoice.IsCafe);
        }

        /// <summary>
        /// Recomputes tax and net from the stored items, replacing any earlier tax settings and
        /// discount. It does not post to accounting.
        /// </summary>
        public void ApplyTaxAndDiscount(int invoiceId, decimal taxPercent, string taxMode,
            decimal discount)
        {
            using var db = new AppDbContext();
            var invoice = db.Invoices.Include(i => i.Items)
                .FirstOrDefault(i => i.Id == invoiceId) ?? throw new Exception("Invoice not found.");

            invoice.TaxPercent = taxPercent;
            invoice.TaxMode = taxMode;
            invoice.DiscountAmount = discount;
            var subTotal = invoice.Items.Sum(i => i.Amount);
            invoice.SubTotal = subTotal;

            decimal taxAmount = 0;
            if (taxMode == "Exclusive" && taxPercent > 0)
                taxAmount = subTotal * (taxPercent / 100);
            else if (taxMode == "Inclusive" && taxPercent > 0)
                taxAmount = subTotal - (subTotal / (1 + taxPercent / 100));

            invoice.TaxAmount = taxAmount;
            // The discount comes off after tax: subtotal 1000, exclusive 10% and discount 50 give
            // net 1050, floored at zero.
            invoice.NetAmount = Math.Max(0, subTotal + (taxMode == "Exclusive" ? taxAmount : 0) - discount);
            invoice.BalanceDue = invoice.NetAmount - invoice.PaidAmount;

            invoice.Status = invoice.BalanceDue <= 0 ? "Paid" : invoice.PaidAmount > 0 ? "PartialPaid" : "Unpaid";

            if (invoice.Status == "Paid")
            {
                // Sync party hall booking if it's linked
                if (invoice.PartyHallBookingId.HasValue)
                {
                    var hall = db.PartyHallBookings.Find(invoice.PartyHallBookingId.Value);
                    if (hall != null) hall.Status = "Completed";
                }
            }

            db.SaveChanges();
        }

        /// <summary>
        /// Changes only the discount. It reuses the stored SubTotal and TaxAmount without
        /// recalculating tax, and any mode other than "Inclusive" adds the stored tax. Unlike
        /// ApplyTaxAndDiscount, the net is not floored at zero here.
        /// </summary>
        public void ApplyDiscount(int invoiceId, decimal discount)
        {
            using var db = new AppDbContext();
            var invoice = db.Invoices.Find(invoiceId) ?? throw new Exception("Invoice not found.");
            invoice.DiscountAmount = discount;
            invoice.NetAmount = invoice.SubTotal - discount + (invoice.TaxMode == "Inclusive" ? 0 : invoice.TaxAmount);
            invoice.BalanceDue = invoice.NetAmount - invoice.PaidAmount;
            invoice.Status = invoice.BalanceDue <= 0 ? "Paid" : invoice.PaidAmount > 0 ? "PartialPaid" : "Unpaid";

            if (invoice.Status == "Paid")
            {
                // Sync party hall booking if it's linked
                if (invoice.PartyHallBookingId.HasValue)
                {
                    var hall = db.PartyHallBookings.Find(invoice.PartyHallBookingId.Value);
                    if (hall != null) hall.Status = "Completed";
                }
            }

            db.SaveChanges();
        }

        public List<Invoice> GetAllInvoices()
        {
            using var db = new AppDbContext();
            return db.Invoices
                .Include(i => i.Booking).ThenInclude(b => b.Guest)
                .Include(i => i.PartyHallBooking).ThenInclude(ph => ph.Guest)
                .OrderByDescending(i => i.InvoiceDate)
                .ToList();
        }

        /// <summary>
        /// Adds a line priced at qty × rate and raises SubTotal, but keeps the old TaxAmount and
        /// leaves Status unchanged, so tax and status move only when ApplyTaxAndDiscount is called.
        /// </summary>
        public void AddInvoiceItem(int invoiceId, string description, decimal qty, decimal rate)
        {
            using var db = new AppDbContext();
            var invoice = db.Invoices.Include(i => i.Items).FirstOrDefault(i => i.Id == invoiceId) ?? throw new Exception("Invoice not found.");

            var item = new InvoiceItem
            {
                InvoiceId = invoiceId,
                Description = description,
                Qty = qty,
                Rate = rate,
                Amount = qty * rate
            };
            invoice.Items.Add(item);
            invoice.SubTotal += item.Amount;
            invoice.NetAmount = invoice.SubTotal - invoice.DiscountAmount + (invoice.TaxMode == "Inclusive" ? 0 : invoice.TaxAmount);
            invoice.BalanceDue = invoice.NetAmount - invoice.PaidAmount;
            db.SaveChanges();
        }

        /// <summary>
        /// Saves a cafe sale built by the caller, assigning a number if none is set and deriving
        /// balance and status from the caller's NetAmount and PaidAmount. At most one Payment row
        /// is stored, for the whole PaidAmount.
        /// </summary>
        public void SavePOSInvoice(Invoice invoice)
        {
            using var db = new AppDbContext();

            // Link invoice number if not set
            if (string.IsNullOrEmpty(invoice.InvoiceNo))
                invoice.InvoiceNo = GenerateInvoiceNo();

            invoice.IsCafe = true;
            invoice.InvoiceDate = DateTime.Now;
            invoice.BalanceDue = invoice.NetAmount - invoice.PaidAmount;
            invoice.Status = invoice.BalanceDue <= 0 ? "Paid" : invoice.PaidAmount > 0 ? "PartialPaid" : "Unpaid";

            // The first pending payment supplies the mode, defaulting to "Cash", and a preferred
            // account. They are read before the collection is cleared so they survive the clear.
            var firstPayment = invoice.Payments.FirstOrDefault();
            string mode = firstPayment?.PaymentMode ?? "Cash";
            int? preAccountId = firstPayment?.AccountId;

            // Clear temporary transient payments from collection before saving
            invoice.Payments.Clear();

            // The invoice is saved before the payment so that invoice.Id exists for the payment's
            // InvoiceId.
            db.Invoices.Add(invoice);
            db.SaveChanges();

            // Persist payment and post to accounting
            if (invoice.PaidAmount > 0)
            {
                int? accountId = null;
                // The preferred account is used only if it still exists. Otherwise a fallback
                // account is looked up by name, and a missing one leaves the payment with no
                // account.
                if (preAccountId.HasValue && db.Accounts.Any(a => a.Id == preAccountId.Value))
                {
                    accountId = preAccountId.Value;
                }
                else
                {
                    // Bank, BankTransfer, Card, UPI and Cheque map to "Bank Account"; every other
                    // mode maps to "Cash".
                    string fallbackName = (mode == "Bank" || mode == "BankTransfer" || mode == "Card" || mode == "UPI" || mode == "Cheque") ? "Bank Account" : "Cash";
                    accountId = db.Accounts.FirstOrDefault(a => a.AccountName == fallbackName)?.Id;
                }

                var payment = new Payment
                {
                    InvoiceId = invoice.Id,
                    Amount = invoice.PaidAmount,
                    PaymentMode = mode,
                    AccountId = accountId,
                    PaymentDate = DateTime.Now,
                    Remarks = "Cafe POS Payment"
                };
                db.Payments.Add(payment);
                db.SaveChanges();

                // Post payment to accounting
                bool isRoom = invoice.BookingId.HasValue;
                // A cafe bill charged to a room takes the booking guest's name, with "Guest" as
                // fallback; a walk-in sale posts as "Cafe Customer".
                string guestName = isRoom ? (db.Bookings.Include(b => b.Guest).FirstOrDefault(b => b.Id == invoice.BookingId.GetValueOrDefault())?.Guest?.Name ?? "Guest") : "Cafe Customer";
                AccountingService.AutoPostInvoicePayment(invoice.InvoiceNo, guestName, invoice.PaidAmount, mode, isRoom, accountId, true);
            }
        }
    }
}
