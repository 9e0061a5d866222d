using System;

namespace Rooms.Models
{
    public class PartyHallBooking
    {
        public int Id { get; set; }
        public string BookingNo { get; set; } = string.Empty;
        public int GuestId { get; set; }
        public Guest? Guest { get; set; }
        public string HallName { get; set; } = string.Empty;
        public string EventType { get; set; } = "Other";
        public DateTime EventDate { get; set; }
        public TimeSpan FromTime { get; set; }
        public TimeSpan ToTime { get; set; }
        public int GuestCount { get; set; }
        public decimal HallCharges { get; set; }
        public decimal? DecorationCharges { get; set; }
        public decimal? CateringCharges { get; set; }
        public decimal AdvanceAmount { get; set; }
        public string AdvancePaymentMode { get; set; } = "Cash";
        public string Status { get; set; } = "Booked"; // Booked, Completed, Cancelled
        public string? Remarks { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
