/*
 * Room booking record linking one guest to one room. It keeps planned check-in and check-out dates
 * apart from the nullable actual times, and holds occupancy counts, the agreed room rate and any
 * advance paid with its mode. It also has a status string and the invoices raised against the
 * booking.
 */
using System;
using System.Collections.Generic;

namespace Rooms.Models
{
    public class Booking
    {
        public int Id { get; set; }
        public string BookingNo { get; set; } = string.Empty;
        public int GuestId { get; set; }
        public Guest? Guest { get; set; }
        public int RoomId { get; set; }
        public Room? Room { get; set; }
        public DateTime CheckIn { get; set; }
        public DateTime CheckOut { get; set; }
        public DateTime? ActualCheckIn { get; set; }
        public DateTime? ActualCheckOut { get; set; }
        public int Adults { get; set; } = 1;
        public int Children { get; set; } = 0;
        public int ExtraBeds { get; set; } = 0;
        public decimal RoomRate { get; set; }
        public decimal AdvanceAmount { get; set; } = 0;
        public string AdvancePaymentMode { get; set; } = "Cash"; // Cash, UPI, Card
        public string Status { get; set; } = "Booked"; // Booked, CheckedIn, CheckedOut, Cancelled
        public string? Remarks { get; set; }
        public int? CreatedByUserId { get; set; }
        /// <summary>
        /// Defaults to the local clock when the object is constructed; any value assigned
        /// afterwards replaces it.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public List<Invoice> Invoices { get; set; } = new();
    }
}
