namespace Rooms.Models
{
    public class JournalEntry
    {
        public int Id { get; set; }
        public int VoucherId { get; set; }
        public JournalVoucher Voucher { get; set; } = null!;
        public int AccountId { get; set; }
        public Account? Account { get; set; }
        public decimal DrAmount { get; set; }
        public decimal CrAmount { get; set; }
        public string? Narration { get; set; }
    }
}
