using System;
using System.Collections.Generic;

namespace Rooms.Models
{
    public class JournalVoucher
    {
        public int Id { get; set; }
        public string VoucherNo { get; set; } = string.Empty;
        public string VoucherType { get; set; } = "Journal"; // Journal, Payment, Receipt, Contra, Sale
        public DateTime VoucherDate { get; set; } = DateTime.Now;
        public string? Narration { get; set; }
        public decimal TotalAmount { get; set; }
        public bool IsPosted { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public int? CreatedByUserId { get; set; }
        public bool IsVoided { get; set; }
        public DateTime? VoidedAt { get; set; }
        public string? VoidReason { get; set; }
        public int? ReversalOfVoucherId { get; set; } // The voucher this one reverses

        public List<JournalEntry> Entries { get; set; } = new();
    }
}
