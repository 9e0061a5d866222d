using System;

namespace Rooms.Models
{
    public class Payment
    {
        public int Id { get; set; }
        public int InvoiceId { get; set; }
        public Invoice? Invoice { get; set; }
        public decimal Amount { get; set; }
        public string PaymentMode { get; set; } = "Cash"; // Cash, UPI, Card, BankTransfer, Cheque
        public DateTime PaymentDate { get; set; } = DateTime.Now;
        public string? ReferenceNo { get; set; }
        public string? Remarks { get; set; }
        public int? AccountId { get; set; } // Cash or bank account the money went to
    }
}
