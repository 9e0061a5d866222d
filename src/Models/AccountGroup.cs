using System.Collections.Generic;

namespace Rooms.Models
{
    public class AccountGroup
    {
        public int Id { get; set; }
        public string GroupName { get; set; } = string.Empty;
        public string Nature { get; set; } = "Dr"; // Standard Tally Nature: "Dr" (Debit) or "Cr" (Credit)
        /// <summary>
        /// Null for a top-level group. Groups nest through ParentGroupId, and children appear in
        /// the parent's SubGroups.
        /// </summary>
        public int? ParentGroupId { get; set; }
        public AccountGroup? ParentGroup { get; set; }
        public bool IsSystem { get; set; } // Protects primary standard account groups (Sundry Debtors, Sales Accounts, etc.) from accidental deletion

        // Navigation Properties
        public List<AccountGroup> SubGroups { get; set; } = new();
        public List<Account> Accounts { get; set; } = new();
    }
}
