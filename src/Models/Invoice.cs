using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rooms.Models
{
    public class Invoice
    {
        public int Id { get; set; }
        public string InvoiceNo { get; set; } = string.Empty;
        public DateTime InvoiceDate { get; set; } = DateTime.Now;
        public int? BookingId { get; set; }
        public Booking? Booking { get; set; }
        public int? PartyHallBookingId { get; set; }
        public PartyHallBooking? PartyHallBooking { get; set; }
        public bool IsCafe { get; set; }
        public string? CustomerName { get; set; } // Typed at the sale; otherwise the guest is taken from the booking
        public string? Notes { get; set; }
        public decimal SubTotal { get; set; }
        public decimal TaxPercent { get; set; }
        public string TaxMode { get; set; } = "Exclusive"; // Exclusive, Inclusive, None
        public decimal TaxAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal NetAmount { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal BalanceDue { get; set; }
        public string Status { get; set; } = "Unpaid"; // Unpaid, PartialPaid, Paid, Cancelled

        public List<InvoiceItem> Items { get; set; } = new();
        public List<Payment> Payments { get; set; } = new();

        // Names come from what is stored: the typed customer name first, then the room or hall
        // booking's guest (when those navigations are loaded).
        [NotMapped]
        public string? GuestName => CustomerName ?? Booking?.Guest?.Name ?? PartyHallBooking?.Guest?.Name;

        [NotMapped]
        public string DisplayCustomerName => GuestName ?? "Walk-in Customer";

        [NotMapped]
        public string InvoiceCategory => IsCafe ? "Cafe Invoice"
            : PartyHallBookingId.HasValue ? "Party Hall Invoice"
            : BookingId.HasValue ? "Room Invoice" : "Invoice";
    }
}
