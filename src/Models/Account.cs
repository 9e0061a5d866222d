/*
 * Ledger account record holding a name and optional code, the group it belongs to, an opening
 * balance with its Dr or Cr side, an active flag, and the journal entries posted to it.
 */
using System.Collections.Generic;

namespace Rooms.Models
{
    public class Account
    {
        public int Id { get; set; }
        public string AccountName { get; set; } = string.Empty;
        public string? AccountCode { get; set; }
        public int GroupId { get; set; }
        public AccountGroup Group { get; set; } = null!;
        public decimal OpeningBalance { get; set; }
        public string OpeningType { get; set; } = "Dr"; // "Dr" or "Cr"
        public bool IsActive { get; set; } = true;
        public string? Remarks { get; set; }

        public List<JournalEntry> JournalEntries { get; set; } = new();
    }
}
