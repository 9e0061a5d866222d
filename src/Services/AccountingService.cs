/*
 * Keeps a double-entry ledger in the application's database: it maintains account groups and
 * accounts, posts journal vouchers made of debit and credit lines, and builds ledgers and reports
 * from those lines. Each public method opens its own short-lived AppDbContext, and the class has
 * no fields, so calls share no state and returned entities are no longer tracked by a live
 * context. Balances follow one sign rule: opening balances and debits add, credits subtract, so
 * positive means debit. The profit and loss, balance sheet and daily summary classify an account
 * by the name of the top group reached by climbing its group's parents, and the reports skip
 * voided vouchers. The static AutoPost methods turn booking, project and invoice events into
 * vouchers, find accounts by fixed names, and post nothing when a required account is missing or
 * an error occurs.
 */
using Microsoft.EntityFrameworkCore;
using Rooms.Data;
using Rooms.Models;

namespace Rooms.Services
{
    /// <summary>
    /// The static AutoPost methods create an instance only to call GenerateVoucherNo, which is
    /// cheap because the class holds no fields.
    /// </summary>
    public class AccountingService
    {
        // ── VOUCHER NUMBER GENERATION ─────────────────────────────────────
        public string GenerateVoucherNo(string voucherType)
        {
            using var db = new AppDbContext();
            // The count covers every saved voucher of the given type in every month, plus one, so
            // the sequence does not restart each month. It is read from a fresh context, so a
            // voucher not yet saved is not counted. With 12 Receipt vouchers already saved, the
            // result is RV, then the current year and month as six digits, then 0013. D4 pads to
            // four digits but prints every digit once the count passes 9999.
            var count = db.JournalVouchers.Count(jv => jv.VoucherType == voucherType) + 1;
            // Any type without its own prefix, including "Journal", gets "JV".
            string prefix = voucherType switch
            {
                "Payment" => "PV",
                "Receipt" => "RV",
                "Contra" => "CV",
                "Sale" => "SV",
                _ => "JV"
            };
            // Year and month come from the local clock at the moment of the call, not from the
            // voucher's own date.
            return $"{prefix}{DateTime.Now:yyyyMM}{count:D4}";
        }

        // ── ACCOUNT GROUP METHODS ─────────────────────────────────────────
        public List<AccountGroup> GetAllGroups()
        {
            using var db = new AppDbContext();
            // Returns every group, root or nested, each with its direct sub-groups and all of its
            // accounts. The Include adds no IsActive condition, so deactivated accounts are listed
            // too. Results are ordered by group name.
            return db.AccountGroups
                .Include(ag => ag.SubGroups)
                .Include(ag => ag.Accounts)
                .OrderBy(ag => ag.GroupName)
                .ToList();
        }

        public List<AccountGroup> GetRootGroups()
        {
            using var db = new AppDbContext();
            // Only groups with no parent are returned, with their children and grandchildren.
            // Groups more than two levels below a root are not requested by this query.
            return db.AccountGroups
                .Include(ag => ag.SubGroups)
                    .ThenInclude(sg => sg.SubGroups)
                .Where(ag => ag.ParentGroupId == null)
                .OrderBy(ag => ag.GroupName)
                .ToList();
        }

        public void SaveGroup(AccountGroup group)
        {
            using var db = new AppDbContext();
            // Id 0 marks a new row; any other Id is attached and every column is overwritten from
            // the object passed in. Only the group itself is attached, so a loaded ParentGroup
            // cannot reset ParentGroupId.
            if (group.Id == 0) db.AccountGroups.Add(group);
            else db.Entry(group).State = EntityState.Modified;
            db.SaveChanges();
        }

        public void DeleteGroup(int groupId)
        {
            using var db = new AppDbContext();
            // The Accounts Include adds no IsActive condition, so a group whose only accounts were
            // deactivated by DeleteAccount still counts as in use and cannot be deleted.
            var grp = db.AccountGroups
                .Include(g => g.Accounts)
                .Include(g => g.SubGroups)
                .FirstOrDefault(g => g.Id == groupId);
            // An unknown id, or a group flagged IsSystem, is ignored without an error. Only a
            // group that still has accounts or sub-groups throws.
            if (grp == null || grp.IsSystem) return;
            if (grp.Accounts.Any() || grp.SubGroups.Any())
                throw new InvalidOperationException("Group has sub-groups or accounts. Remove them first.");
            db.AccountGroups.Remove(grp);
            db.SaveChanges();
        }

        // ── ACCOUNT METHODS ───────────────────────────────────────────────
        public List<Account> GetAllAccounts()
        {
            using var db = new AppDbContext();
            // Deactivated accounts are hidden here. The trial balance and report methods below,
            // however, read accounts with no IsActive condition, so deactivated accounts still
            // appear there.
            return db.Accounts
                .Include(a => a.Group)
                .Where(a => a.IsActive)
                .OrderBy(a => a.AccountName)
                .ToList();
        }

        public void SaveAccount(Account account)
        {
            using var db = new AppDbContext();
            // Id 0 inserts a new account. Any other Id overwrites every column of the stored row
            // with the values passed in.
            if (account.Id == 0) db.Accounts.Add(account);
            else db.Entry(account).State = EntityState.Modified; // a loaded Group must not reset GroupId
            db.SaveChanges();
        }

        public void DeleteAccount(int accountId)
        {
            using var db = new AppDbContext();
            // Deletion is soft: the row and its journal lines stay and only IsActive is cleared,
            // so the account's movements still feed ledgers and reports. An unknown id does
            // nothing.
            var acc = db.Accounts.Find(accountId);
            if (acc != null) { acc.IsActive = false; db.SaveChanges(); }
        }

        // ── VOUCHER METHODS ───────────────────────────────────────────────
        public JournalVoucher PostVoucher(JournalVoucher voucher)
        {
            // Debits and credits must agree within 0.001. Totals of 100.000 and 99.999 pass;
            // 100.00 and 99.99 throw before anything is saved. An empty entry list sums to zero on
            // both sides and passes.
            decimal totalDr = voucher.Entries.Sum(e => e.DrAmount);
            decimal totalCr = voucher.Entries.Sum(e => e.CrAmount);

            if (Math.Abs(totalDr - totalCr) > 0.001m)
                throw new InvalidOperationException($"Debit ({totalDr:N2}) and Credit ({totalCr:N2}) totals do not match.");

            using var db = new AppDbContext();
            // Any VoucherNo, TotalAmount, IsPosted or CreatedAt set by the caller is replaced, and
            // TotalAmount takes the debit total. The number is drawn before this voucher is added,
            // so it counts only vouchers already saved.
            voucher.VoucherNo    = GenerateVoucherNo(voucher.VoucherType);
            voucher.TotalAmount  = totalDr;
            voucher.IsPosted     = true;
            voucher.CreatedAt    = DateTime.Now;
            db.JournalVouchers.Add(voucher);
            db.SaveChanges();
            // The same instance is returned, now carrying the key the database assigned during
            // SaveChanges.
            return voucher;
        }

        public List<JournalVoucher> GetAllVouchers()
        {
            using var db = new AppDbContext();
            // Voided vouchers are included. Each voucher comes with its lines and each line's
            // account, newest voucher date first.
            return db.JournalVouchers
                .Include(jv => jv.Entries)
                    .ThenInclude(je => je.Account)
                .OrderByDescending(jv => jv.VoucherDate)
                .ToList();
        }

        public JournalVoucher? GetVoucherById(int id)
        {
            using var db = new AppDbContext();
            // Returns null when no voucher has the id.
            return db.JournalVouchers
                .Include(jv => jv.Entries)
                    .ThenInclude(je => je.Account)
                .FirstOrDefault(jv => jv.Id == id);
        }

        // ── LEDGER & BALANCES ─────────────────────────────────────────────
        public class LedgerEntry
        {
            public DateTime Date { get; set; }
            public string VoucherNo { get; set; } = string.Empty;
            public string Narration { get; set; } = string.Empty;
            public decimal Dr { get; set; }
            public decimal Cr { get; set; }
            /// <summary>
            /// Always the absolute running balance; the side is kept in BalanceType.
            /// </summary>
            public decimal Balance { get; set; }
            public string BalanceType { get; set; } = "Dr"; // Dr or Cr
        }

        /// <summary>
        /// Rebuilds one account's running balance across a period. An unknown account yields an
        /// empty list, zero and Dr.
        /// </summary>
        public (List<LedgerEntry> Entries, decimal ClosingBalance, string BalanceType) GetLedger(int accountId, DateTime fromDate, DateTime toDate)
        {
            using var db = new AppDbContext();
            var account = db.Accounts.Find(accountId);
            if (account == null) return (new List<LedgerEntry>(), 0, "Dr");

            // Calculate opening balance as of fromDate
            decimal openingBalance = account.OpeningBalance * (account.OpeningType == "Dr" ? 1 : -1);
            
            // All prior transactions to fromDate
            decimal priorDr = db.JournalEntries
                .Where(je => je.AccountId == accountId && je.Voucher.VoucherDate < fromDate && !je.Voucher.IsVoided)
                .Sum(je => je.DrAmount);
            decimal priorCr = db.JournalEntries
                .Where(je => je.AccountId == accountId && je.Voucher.VoucherDate < fromDate && !je.Voucher.IsVoided)
                .Sum(je => je.CrAmount);
            
            // Earlier lines are added to the stored opening balance with debits positive. Any
            // OpeningType other than exactly Dr counts as credit. Example: an opening of 500 Cr
            // with earlier debits of 200 and credits of 100 gives -500 + 200 - 100 = -400, a
            // balance of 400 Cr at fromDate.
            openingBalance += (priorDr - priorCr);

            // Fetch entries in range
            var entries = db.JournalEntries
                .Include(je => je.Voucher)
                .Where(je => je.AccountId == accountId && je.Voucher.VoucherDate >= fromDate && je.Voucher.VoucherDate <= toDate && !je.Voucher.IsVoided)
                .OrderBy(je => je.Voucher.VoucherDate)
                .ToList();

            // Both period bounds are inclusive and compared as full date-time values. Lines are
            // ordered by voucher date only, so lines on the same date come back in no guaranteed
            // order.
            var ledgerEntries = new List<LedgerEntry>();
            decimal currentBal = openingBalance;

            foreach (var je in entries)
            {
                // Continuing the example, a line of Dr 1000 moves -400 to 600, shown as Balance
                // 600 with BalanceType Dr. A line's own narration is used over the voucher's
                // whenever it is not null.
                currentBal += (je.DrAmount - je.CrAmount);
                ledgerEntries.Add(new LedgerEntry
                {
                    Date = je.Voucher.VoucherDate,
                    VoucherNo = je.Voucher.VoucherNo,
                    Narration = je.Narration ?? je.Voucher.Narration,
                    Dr = je.DrAmount,
                    Cr = je.CrAmount,
                    Balance = Math.Abs(currentBal),
                    BalanceType = currentBal >= 0 ? "Dr" : "Cr"
                });
            }

            // With no lines in the period, the closing balance equals the opening balance at
            // fromDate.
            return (ledgerEntries, Math.Abs(currentBal), currentBal >= 0 ? "Dr" : "Cr");
        }

        public decimal GetAccountBalance(int accountId)
        {
            using var db = new AppDbContext();
            var acc = db.Accounts.Find(accountId);
            if (acc == null) return 0;

            // Unlike GetLedger, the result keeps its sign, with positive meaning debit. It covers
            // all non-voided lines with no date limit, including vouchers dated in the future. An
            // unknown account returns 0, the same value as a settled account.
            decimal opBal = acc.OpeningBalance * (acc.OpeningType == "Dr" ? 1 : -1);
            decimal totalDr = db.JournalEntries.Where(je => je.AccountId == accountId && !je.Voucher.IsVoided).Sum(je => je.DrAmount);
            decimal totalCr = db.JournalEntries.Where(je => je.AccountId == accountId && !je.Voucher.IsVoided).Sum(je => je.CrAmount);

            return opBal + totalDr - totalCr;
        }

        public List<TrialBalanceItem> GetTrialBalance(DateTime asOfDate)
        {
            using var db = new AppDbContext();
            // Every account is read without change tracking, since nothing is saved. An inactive
            // account with a balance still appears.
            var accounts = db.Accounts
                .AsNoTracking()
                .Include(a => a.Group)
                .ToList();

            var result = new List<TrialBalanceItem>();
            
            // Query all entries up to asOfDate in one go
            var entriesQuery = db.JournalEntries
                .Where(je => je.Voucher.VoucherDate <= asOfDate && !je.Voucher.IsVoided);

            // The grouping runs in the database and gives one debit total and one credit total per
            // account, up to and including asOfDate. Accounts with no lines get no key and keep 0
            // and 0 below.
            var allJournalSums = entriesQuery
                .GroupBy(je => je.AccountId)
                .Select(g => new { AccountId = g.Key, DrTotal = g.Sum(je => je.DrAmount), CrTotal = g.Sum(je => je.CrAmount) })
                .ToDictionary(x => x.AccountId);

            foreach (var acc in accounts)
            {
                decimal opBal = acc.OpeningBalance * (acc.OpeningType == "Dr" ? 1 : -1);
                
                decimal dr = 0;
                decimal cr = 0;
                if (allJournalSums.TryGetValue(acc.Id, out var val))
                {
                    dr = val.DrTotal;
                    cr = val.CrTotal;
                }

                // Opening balances count in full whatever asOfDate is. Example: an opening of 200
                // Dr, debits of 300 and credits of 650 give -150, listed as CrAmount 150 and
                // DrAmount 0. A closing balance of exactly zero leaves the account out.
                decimal closingBal = opBal + dr - cr;

                if (closingBal != 0)
                {
                    // An account with no loaded group is labelled Unknown.
                    result.Add(new TrialBalanceItem
                    {
                        AccountId = acc.Id,
                        AccountName = acc.AccountName,
                        GroupName = acc.Group?.GroupName ?? "Unknown",
                        DrAmount = closingBal > 0 ? closingBal : 0,
                        CrAmount = closingBal < 0 ? -closingBal : 0
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// At most one of DrAmount and CrAmount is non-zero, and both are non-negative.
        /// </summary>
        public class TrialBalanceItem
        {
            public int AccountId { get; set; }
            public string AccountName { get; set; } = string.Empty;
            public string GroupName { get; set; } = string.Empty;
            public decimal DrAmount { get; set; }
            public decimal CrAmount { get; set; }
        }

        // ── FINANCIAL REPORTS ─────────────────────────────────────────────
        public class PandLItem
        {
            public string AccountName { get; set; } = string.Empty;
            public decimal Amount { get; set; }
        }

        public class PandLReport
        {
            /// <summary>
            /// Sum of the net credit movements of Income accounts in the period.
            /// </summary>
            public decimal TotalIncome { get; set; }
            public decimal TotalExpenses { get; set; }
            public decimal NetProfit { get; set; }
            /// <summary>
            /// Only accounts with a non-zero net movement are added to either list.
            /// </summary>
            public List<PandLItem> IncomeItems { get; set; } = new();
            public List<PandLItem> ExpenseItems { get; set; } = new();
        }

        public PandLReport GetProfitAndLoss(DateTime fromDate, DateTime toDate)
        {
            using var db = new AppDbContext();
            var report = new PandLReport();
            var accounts = db.Accounts.AsNoTracking().Include(a => a.Group).ToList();
            // All groups are loaded once into a map, so GetAccountNature can climb parents in
            // memory instead of querying once per level.
            var allGroups = db.AccountGroups.AsNoTracking().ToDictionary(g => g.Id);

            // Get journal totals per account within the date range
            var journalSums = db.JournalEntries
                .Where(je => je.Voucher.VoucherDate >= fromDate && je.Voucher.VoucherDate <= toDate && !je.Voucher.IsVoided)
                .GroupBy(je => je.AccountId)
                .Select(g => new { AccountId = g.Key, DrTotal = g.Sum(je => je.DrAmount), CrTotal = g.Sum(je => je.CrAmount) })
                .ToDictionary(x => x.AccountId);

            foreach (var acc in accounts)
            {
                // Only accounts whose top group is named exactly Income or Expenses contribute.
                // Every other nature is skipped, including the empty one given to an account with
                // no group. Opening balances are not used, only movements inside the range.
                string nature = GetAccountNature(acc.Group, allGroups);
                
                decimal dr = 0;
                decimal cr = 0;
                if (journalSums.TryGetValue(acc.Id, out var val))
                {
                    dr = val.DrTotal;
                    cr = val.CrTotal;
                }

                if (nature == "Income")
                {
                    // Income is credit minus debit, so credits of 5000 and debits of 200 show
                    // 4800. A net that comes out negative is still listed and lowers the total.
                    decimal net = cr - dr;
                    if (net != 0)
                    {
                        report.IncomeItems.Add(new PandLItem { AccountName = acc.AccountName, Amount = net });
                        report.TotalIncome += net;
                    }
                }
                else if (nature == "Expenses")
                {
                    // Expenses use the opposite sign: debits of 1200 and credits of 100 give 1100.
                    // With the income example, NetProfit is 4800 - 1100 = 3700.
                    decimal net = dr - cr;
                    if (net != 0)
                    {
                        report.ExpenseItems.Add(new PandLItem { AccountName = acc.AccountName, Amount = net });
                        report.TotalExpenses += net;
                    }
                }
            }

            report.NetProfit = report.TotalIncome - report.TotalExpenses;
            return report;
        }

        public class BalanceSheetItem
        {
            public string AccountName { get; set; } = string.Empty;
            public decimal Amount { get; set; }
        }

        public class BalanceSheetReport
        {
            public decimal TotalAssets { get; set; }
            public decimal TotalLiabilities { get; set; }
            /// <summary>
            /// Profit from every income and expense movement dated up to the balance-sheet date.
            /// </summary>
            public decimal NetProfit { get; set; }
            /// <summary>
            /// Liabilities plus NetProfit, shown against TotalAssets.
            /// </summary>
            public decimal TotalEquityLiabilities { get; set; }
            public List<BalanceSheetItem> AssetItems { get; set; } = new();
            public List<BalanceSheetItem> LiabilityItems { get; set; } = new();
        }

        public BalanceSheetReport GetBalanceSheet(DateTime asOfDate)
        {
            using var db = new AppDbContext();
            var report = new BalanceSheetReport();
            var accounts = db.Accounts.AsNoTracking().Include(a => a.Group).ToList();
            var allGroups = db.AccountGroups.AsNoTracking().ToDictionary(g => g.Id);

            var journalSums = db.JournalEntries
                .Where(je => je.Voucher.VoucherDate <= asOfDate && !je.Voucher.IsVoided)
                .GroupBy(je => je.AccountId)
                .Select(g => new { AccountId = g.Key, DrTotal = g.Sum(je => je.DrAmount), CrTotal = g.Sum(je => je.CrAmount) })
                .ToDictionary(x => x.AccountId);

            foreach (var acc in accounts)
            {
                string nature = GetAccountNature(acc.Group, allGroups);
                // An account is kept only when its top group is named exactly Assets or
                // Liabilities. Any other top group name is left out of both sides.
                if (nature != "Assets" && nature != "Liabilities") continue;

                decimal opBal = acc.OpeningBalance * (acc.OpeningType == "Dr" ? 1 : -1);
                
                decimal dr = 0;
                decimal cr = 0;
                if (journalSums.TryGetValue(acc.Id, out var val))
                {
                    dr = val.DrTotal;
                    cr = val.CrTotal;
                }

                // The closing balance includes the opening balance and every non-voided line up to
                // and including asOfDate.
                decimal closingBal = opBal + dr - cr;

                if (closingBal != 0)
                {
                    if (nature == "Assets")
                    {
                        report.AssetItems.Add(new BalanceSheetItem { AccountName = acc.AccountName, Amount = closingBal });
                        report.TotalAssets += closingBal;
                    }
                    else if (nature == "Liabilities")
                    {
                        // Liabilities normally sit on the credit side, so the sign is flipped to
                        // show them as positive: a closing balance of -800 shows as 800. An asset
                        // in credit, or a liability in debit, appears as a negative amount.
                        report.LiabilityItems.Add(new BalanceSheetItem { AccountName = acc.AccountName, Amount = -closingBal });
                        report.TotalLiabilities += -closingBal;
                    }
                }
            }

            // Merge Profit & Loss surplus
            var pandl = GetProfitAndLoss(DateTime.MinValue, asOfDate);
            // GetProfitAndLoss opens its own context. Starting from DateTime.MinValue, it sums
            // income and expense movements from the earliest voucher through asOfDate.
            report.NetProfit = pandl.NetProfit;
            report.TotalEquityLiabilities = report.TotalLiabilities + report.NetProfit;

            return report;
        }

        /// <summary>
        /// Climbs from the given group through ParentGroupId to the top and returns that group's
        /// name, or an empty string for a null group. With a map, parents are read from memory;
        /// without one, a fresh context is opened and queried once per level. If a parent id is not
        /// found, the climb stops and the last group reached supplies the name.
        /// </summary>
        private string GetAccountNature(AccountGroup group, Dictionary<int, AccountGroup>? groupMap = null)
        {
            if (group == null) return string.Empty;
            var curr = group;
            while (curr.ParentGroupId != null)
            {
                if (groupMap != null)
                {
                    if (!groupMap.TryGetValue(curr.ParentGroupId.Value, out var parent)) break;
                    curr = parent;
                }
                else
                {
                    using var db = new AppDbContext();
                    var parentFromDb = db.AccountGroups.Find(curr.ParentGroupId.Value);
                    if (parentFromDb == null) break;
                    curr = parentFromDb;
                }
            }
            return curr?.GroupName ?? string.Empty;
        }

        // ── CASH FLOW & RECEIPTS/PAYMENTS ──────────────────────────────────
        public class FlowEntry
        {
            public DateTime Date { get; set; }
            public string VoucherNo { get; set; } = string.Empty;
            public string Narration { get; set; } = string.Empty;
            /// <summary>
            /// Name of the account on the other side of the voucher, not the cash or bank account
            /// itself.
            /// </summary>
            public string AccountName { get; set; } = string.Empty;
            public decimal Inward { get; set; }
            public decimal Outward { get; set; }
            /// <summary>
            /// Running balance kept with its sign, positive meaning debit, unlike
            /// LedgerEntry.Balance.
            /// </summary>
            public decimal Balance { get; set; }
        }

        public List<FlowEntry> GetCashOrBankFlow(string accountName, DateTime fromDate, DateTime toDate)
        {
            using var db = new AppDbContext();
            List<int> targetAccountIds;

            // Resolve the account IDs by name and group
            if (accountName == "Cash")
            {
                // Only accounts whose own group is named Cash & Bank qualify. An argument of
                // exactly Cash selects those whose names contain Cash; any other argument selects
                // the rest of that group, so Bank and any other text give the same list.
                targetAccountIds = db.Accounts
                    .Where(a => a.Group.GroupName == "Cash & Bank" && a.AccountName.Contains("Cash"))
                    .Select(a => a.Id)
                    .ToList();
            }
            else
            {
                targetAccountIds = db.Accounts
                    .Where(a => a.Group.GroupName == "Cash & Bank" && !a.AccountName.Contains("Cash"))
                    .Select(a => a.Id)
                    .ToList();
            }

            // When no accounts match, an empty list is returned rather than rows with a zero
            // balance.
            if (!targetAccountIds.Any()) return new List<FlowEntry>();

            // Calculate Opening balance as of fromDate
            decimal opBal = 0;
            var accounts = db.Accounts.Where(a => targetAccountIds.Contains(a.Id)).ToList();
            foreach (var acc in accounts)
            {
                // The opening balances of all selected accounts are pooled into one figure, with
                // credit openings subtracted.
                opBal += acc.OpeningBalance * (acc.OpeningType == "Dr" ? 1 : -1);
            }

            decimal priorDr = db.JournalEntries.Where(je => targetAccountIds.Contains(je.AccountId) && je.Voucher.VoucherDate < fromDate && !je.Voucher.IsVoided).Sum(je => je.DrAmount);
            decimal priorCr = db.JournalEntries.Where(je => targetAccountIds.Contains(je.AccountId) && je.Voucher.VoucherDate < fromDate && !je.Voucher.IsVoided).Sum(je => je.CrAmount);

            // Example: two cash accounts opening at 1000 Dr and 300 Dr, with a net earlier
            // movement of -200, start the period at 1100.
            opBal += (priorDr - priorCr);

            // Fetch entries in target range
            var flows = db.JournalEntries
                .Include(je => je.Voucher)
                    .ThenInclude(v => v.Entries)
                        .ThenInclude(e => e.Account)
                .Where(je => targetAccountIds.Contains(je.AccountId) && je.Voucher.VoucherDate >= fromDate && je.Voucher.VoucherDate <= toDate && !je.Voucher.IsVoided)
                .OrderBy(je => je.Voucher.VoucherDate)
                .ToList();

            List<FlowEntry> entries = new List<FlowEntry>();
            decimal currentBal = opBal;

            foreach (var je in flows)
            {
                // Find counterpart account name (for display)
                var counterpart = je.Voucher.Entries.FirstOrDefault(x => !targetAccountIds.Contains(x.AccountId));
                // The first line in the voucher on an account outside the selected set names the
                // counterpart. If every line is on a selected account, as in a transfer between
                // two of them, or if that line's account is not loaded, the label Multiple
                // Accounts is used. Only one name is shown even when several outside accounts
                // share the voucher.
                string counterpartName = counterpart?.Account?.AccountName ?? "Multiple Accounts";

                // Each selected line yields its own row, not each voucher. A transfer between two
                // selected accounts gives two rows whose effects cancel in the balance.
                currentBal += (je.DrAmount - je.CrAmount);
                entries.Add(new FlowEntry
                {
                    Date = je.Voucher.VoucherDate,
                    VoucherNo = je.Voucher.VoucherNo,
                    Narration = je.Narration ?? je.Voucher.Narration ?? "",
                    AccountName = counterpartName,
                    Inward = je.DrAmount,
                    Outward = je.CrAmount,
                    Balance = currentBal
                });
            }

            return entries;
        }

        public class RecPaySummaryItem
        {
            public string AccountName { get; set; } = string.Empty;
            public decimal Amount { get; set; }
        }

        public class ReceiptsPaymentsReport
        {
            public decimal OpeningCashBank { get; set; }
            public decimal TotalReceipts { get; set; }
            public decimal TotalPayments { get; set; }
            /// <summary>
            /// Worked out as opening plus receipts minus payments, not read from account balances.
            /// </summary>
            public decimal ClosingCashBank { get; set; }
            public List<RecPaySummaryItem> Receipts { get; set; } = new();
            public List<RecPaySummaryItem> Payments { get; set; } = new();
        }

        public ReceiptsPaymentsReport GetReceiptsPayments(DateTime fromDate, DateTime toDate)
        {
            using var db = new AppDbContext();
            var report = new ReceiptsPaymentsReport();

            // Cash and bank accounts are chosen differently from GetCashOrBankFlow: the names Cash
            // or Bank Account in any group, or any account under a group named Current Assets
            // whose name contains Cash or Bank.
            var cashBankAccounts = db.Accounts
                .Include(a => a.Group)
                .Where(a => a.AccountName == "Cash" || a.AccountName == "Bank Account" || (a.Group.GroupName == "Current Assets" && (a.AccountName.Contains("Cash") || a.AccountName.Contains("Bank"))))
                .ToList();

            var cbIds = cashBankAccounts.Select(a => a.Id).ToList();

            decimal opening = 0;
            foreach (var acc in cashBankAccounts)
            {
                decimal opBal = acc.OpeningBalance * (acc.OpeningType == "Dr" ? 1 : -1);
                // Two sum queries run for each account, so the opening figure costs two round
                // trips per cash or bank account.
                decimal priorDr = db.JournalEntries.Where(je => je.AccountId == acc.Id && je.Voucher.VoucherDate < fromDate && !je.Voucher.IsVoided).Sum(je => je.DrAmount);
                decimal priorCr = db.JournalEntries.Where(je => je.AccountId == acc.Id && je.Voucher.VoucherDate < fromDate && !je.Voucher.IsVoided).Sum(je => je.CrAmount);
                opening += (opBal + priorDr - priorCr);
            }
            report.OpeningCashBank = opening;

            // Each voucher is loaded with all of its lines and their accounts, so the non-cash
            // side can be split below.
            var cashBankEntries = db.JournalEntries
                .Include(je => je.Voucher)
                    .ThenInclude(v => v.Entries)
                        .ThenInclude(e => e.Account)
                .Where(je => cbIds.Contains(je.AccountId) && je.Voucher.VoucherDate >= fromDate && je.Voucher.VoucherDate <= toDate && !je.Voucher.IsVoided)
                .ToList();

            var recGroup = new Dictionary<string, decimal>();
            var payGroup = new Dictionary<string, decimal>();

            foreach (var cashBankEntry in cashBankEntries)
            {
                var v = cashBankEntry.Voucher;
                if (v == null) continue;

                // These totals span every line of the voucher, including other cash or bank lines,
                // which are then left out of the split.
                decimal totalDr = v.Entries.Sum(x => x.DrAmount);
                decimal totalCr = v.Entries.Sum(x => x.CrAmount);

                // A cash or bank debit is money in. It is spread over the voucher's non-cash
                // credit lines in proportion to each line's share of total credit: cash Dr 1180
                // against income Cr 1000 and tax Cr 180 gives 1000 and 180. In a transfer from
                // bank to cash, the only credit line is a bank line, so nothing is recorded, and
                // the matching bank line adds nothing to payments either.
                if (cashBankEntry.DrAmount > 0 && totalCr > 0)
                {
                    foreach (var split in v.Entries.Where(x => x.CrAmount > 0 && !cbIds.Contains(x.AccountId)).ToList())
                    {
                        // Lines whose account is not loaded are pooled under Suspense. Amounts for
                        // the same account name are added together.
                        string accName = split.Account?.AccountName ?? "Suspense";
                        decimal weight = split.CrAmount / totalCr;
                        decimal proRated = cashBankEntry.DrAmount * weight;

                        if (recGroup.ContainsKey(accName)) recGroup[accName] += proRated;
                        else recGroup[accName] = proRated;
                        report.TotalReceipts += proRated;
                    }
                }

                // A cash or bank credit is money out, spread over the non-cash debit lines in the
                // same way. A line carrying both a debit and a credit goes through both branches.
                if (cashBankEntry.CrAmount > 0 && totalDr > 0)
                {
                    foreach (var split in v.Entries.Where(x => x.DrAmount > 0 && !cbIds.Contains(x.AccountId)).ToList())
                    {
                        string accName = split.Account?.AccountName ?? "Suspense";
                        decimal weight = split.DrAmount / totalDr;
                        decimal proRated = cashBankEntry.CrAmount * weight;

                        if (payGroup.ContainsKey(accName)) payGroup[accName] += proRated;
                        else payGroup[accName] = proRated;
                        report.TotalPayments += proRated;
                    }
                }
            }

            report.Receipts = recGroup.Select(kv => new RecPaySummaryItem { AccountName = kv.Key, Amount = kv.Value }).ToList();
            report.Payments = payGroup.Select(kv => new RecPaySummaryItem { AccountName = kv.Key, Amount = kv.Value }).ToList();
            report.ClosingCashBank = report.OpeningCashBank + report.TotalReceipts - report.TotalPayments;

            return report;
        }

        // ── AUTOMATED BOOKING INTEGRATIONS ────────────────────────────────

        public static void AutoPostAdvancePayment(string bookingNo, string guestName, decimal amount, string mode, bool isRoomBooking, int? destAccountId = null)
        {
            // Records a booking advance as a debit to a cash or bank account and a credit to
            // Advance From Customers. A zero or negative amount posts nothing.
            if (amount <= 0) return;
            // Any exception, including one from SaveChanges, is caught and discarded, so the
            // caller is never told that posting failed.
            try
            {
                using var db = new AppDbContext();
                // Check if already posted to avoid duplicates
                bool exists = db.JournalVouchers.Any(v => v.Narration != null && v.Narration.Contains($"Booking #{bookingNo} — ") && v.TotalAmount == amount);
                // The check matches the text Booking #number followed by a spaced dash, together
                // with the same total. So booking 12 does not match 123, a second advance of a
                // different amount is still posted, and the word Room or Party Hall plays no part.
                // Refund narrations omit the #, so they never match.
                if (exists) return;

                Account? cashBankAcc = null;
                // An explicit destination account is used when it exists. Otherwise the mode picks
                // an account by name: Bank, Card, UPI, BankTransfer and Cheque map to Bank
                // Account, and any other mode, unknown ones included, maps to Cash.
                if (destAccountId.HasValue)
                {
                    cashBankAcc = db.Accounts.Find(destAccountId.Value);
                }
                
                if (cashBankAcc == null)
                {
                    string cashBankAccName = mode == "Bank" || mode == "Card" || mode == "UPI" || mode == "BankTransfer" || mode == "Cheque" ? "Bank Account" : "Cash";
                    cashBankAcc = db.Accounts.FirstOrDefault(a => a.AccountName == cashBankAccName);
                }
                // When a required account is missing, the method returns without posting and
                // without telling the caller.
                if (cashBankAcc == null) return;

                var advanceAcc = db.Accounts.FirstOrDefault(a => a.AccountName == "Advance From Customers");
                if (advanceAcc == null) return;

                // No balance check runs here, unlike PostVoucher; the two lines below carry the
                // same amount on opposite sides, so the voucher balances.
                var accService = new AccountingService();
                var voucher = new JournalVoucher
                {
                    VoucherNo = accService.GenerateVoucherNo("Receipt"),
                    VoucherType = "Receipt",
                    VoucherDate = DateTime.Now,
                    Narration = $"Advance Received for {(isRoomBooking ? "Room" : "Party Hall")} Booking #{bookingNo} — {guestName}",
                    IsPosted = true,
                    TotalAmount = amount,
                    CreatedAt = DateTime.Now
                };

                voucher.Entries.Add(new JournalEntry
                {
                    AccountId = cashBankAcc.Id,
                    DrAmount = amount,
                    CrAmount = 0,
                    Narration = $"Advance Received via {mode}"
                });

                voucher.Entries.Add(new JournalEntry
                {
                    AccountId = advanceAcc.Id,
                    DrAmount = 0,
                    CrAmount = amount,
                    Narration = $"Advance From {guestName} — Booking #{bookingNo}"
                });

                db.JournalVouchers.Add(voucher);
                db.SaveChanges();
            }
            catch { }
        }

        /// <summary>
        /// Posts the same entries as a booking advance but is keyed on the project number, with no
        /// destination account override; mode defaults to Cash. The duplicate test looks for
        /// Project #number anywhere in a narration with the same total.
        /// </summary>
        public static void AutoPostProjectAdvance(string projectNo, string clientName, decimal amount, string mode = "Cash")
        {
            if (amount <= 0) return;
            try
            {
                using var db = new AppDbContext();
                bool exists = db.JournalVouchers.Any(v => v.Narration != null && v.Narration.Contains($"Project #{projectNo}") && v.TotalAmount == amount);
                if (exists) return;

                string cashBankAccName = mode == "Bank" || mode == "Card" || mode == "UPI" || mode == "BankTransfer" || mode == "Cheque" ? "Bank Account" : "Cash";
                var cashBankAcc = db.Accounts.FirstOrDefault(a => a.AccountName == cashBankAccName);
                var advanceAcc = db.Accounts.FirstOrDefault(a => a.AccountName == "Advance From Customers");
                if (cashBankAcc == null || advanceAcc == null) return;

                var accService = new AccountingService();
                var voucher = new JournalVoucher
                {
                    VoucherNo = accService.GenerateVoucherNo("Receipt"),
                    VoucherType = "Receipt",
                    VoucherDate = DateTime.Now,
                    Narration = $"Client Advance Received for Project #{projectNo} — {clientName}",
                    IsPosted = true,
                    TotalAmount = amount,
                    CreatedAt = DateTime.Now
                };

                voucher.Entries.Add(new JournalEntry
                {
                    AccountId = cashBankAcc.Id,
                    DrAmount = amount,
                    CrAmount = 0,
                    Narration = $"Project Advance via {mode}"
                });

                voucher.Entries.Add(new JournalEntry
                {
                    AccountId = advanceAcc.Id,
                    DrAmount = 0,
                    CrAmount = amount,
                    Narration = $"Project Advance from {clientName} (#{projectNo})"
                });

                db.JournalVouchers.Add(voucher);
                db.SaveChanges();
            }
            catch { }
        }

        /// <summary>
        /// Books an invoice on credit. netAmount is the tax-inclusive total: it is debited to
        /// Accounts Receivable and split between revenue and output tax. isCafe takes precedence
        /// over isRoomBooking when choosing the income account. Only the receivable and income
        /// accounts are required; the tax and advance accounts are optional.
        /// </summary>
        public static void AutoPostInvoiceSale(string invoiceNo, string guestName, decimal netAmount, decimal taxAmount, decimal advanceAmount, bool isRoomBooking, bool isCafe = false)
        {
            if (netAmount <= 0) return;
            try
            {
                using var db = new AppDbContext();
                // Matched by the whole invoice number in a Sale narration, so each invoice is
                // posted as a sale at most once, whatever the amount.
                bool exists = db.JournalVouchers.Any(v => v.VoucherType == "Sale" && v.Narration != null && v.Narration.Contains($"Invoice #{invoiceNo} — "));
                if (exists) return;

                var receivableAcc = db.Accounts.FirstOrDefault(a => a.AccountName == "Accounts Receivable");
                string incomeAccName = isCafe ? "Cafe Revenue" : (isRoomBooking ? "Room Booking Income" : "Party Hall Income");
                var incomeAcc = db.Accounts.FirstOrDefault(a => a.AccountName == incomeAccName);
                var gstAcc = db.Accounts.FirstOrDefault(a => a.AccountName == "GST / VAT Output Tax Payable");
                var advanceAcc = db.Accounts.FirstOrDefault(a => a.AccountName == "Advance From Customers");

                if (receivableAcc == null || incomeAcc == null) return;

                // Example: a net of 1180 with tax of 180 gives a base of 1000, so AR Dr 1180 is
                // matched by income Cr 1000 and tax Cr 180.
                decimal baseAmount = netAmount - taxAmount;
                var accService = new AccountingService();
                var voucher = new JournalVoucher
                {
                    VoucherNo = accService.GenerateVoucherNo("Sale"),
                    VoucherType = "Sale",
                    VoucherDate = DateTime.Now,
                    Narration = $"Sale Invoice #{invoiceNo} — {guestName}",
                    IsPosted = true,
                    TotalAmount = netAmount,
                    CreatedAt = DateTime.Now
                };

                // 1. DEBIT Accounts Receivable (Net Amount)
                voucher.Entries.Add(new JournalEntry
                {
                    AccountId = receivableAcc.Id,
                    DrAmount = netAmount,
                    CrAmount = 0,
                    Narration = $"Invoice #{invoiceNo} Receivable"
                });

                // 2. CREDIT Revenue (Base Amount)
                decimal revCredit = taxAmount > 0 && gstAcc != null ? baseAmount : netAmount;
                // When there is no tax or no tax account, revenue takes the whole net amount, 1180
                // in the example, so the voucher still balances without a tax line.
                voucher.Entries.Add(new JournalEntry
                {
                    AccountId = incomeAcc.Id,
                    DrAmount = 0,
                    CrAmount = revCredit,
                    Narration = $"Revenue — {incomeAccName}"
                });

                // 3. CREDIT GST/Output Tax
                if (taxAmount > 0 && gstAcc != null)
                {
                    voucher.Entries.Add(new JournalEntry
                    {
                        AccountId = gstAcc.Id,
                        DrAmount = 0,
                        CrAmount = taxAmount,
                        Narration = $"GST Output Tax on Sale"
                    });
                }

                // 4. ADJUST Advance
                if (advanceAmount > 0 && advanceAcc != null)
                {
                    // An advance of 500 adds a debit of 500 to Advance From Customers and a credit
                    // of 500 to AR, so AR ends at 680 Dr. Both sides grow equally and the voucher
                    // stays balanced, while TotalAmount stays at netAmount.
                    voucher.Entries.Add(new JournalEntry
                    {
                        AccountId = advanceAcc.Id,
                        DrAmount = advanceAmount,
                        CrAmount = 0,
                        Narration = $"Advance Adjusted on Invoice #{invoiceNo}"
                    });
                    voucher.Entries.Add(new JournalEntry
                    {
                        AccountId = receivableAcc.Id,
                        DrAmount = 0,
                        CrAmount = advanceAmount,
                        Narration = $"Advance Adjusted — reduces AR"
                    });
                }

                db.JournalVouchers.Add(voucher);
                db.SaveChanges();
            }
            catch { }
        }

        public static void AutoPostInvoicePayment(string invoiceNo, string guestName, decimal amount, string mode, bool isRoomBooking, int? destAccountId = null, bool isCafe = false)
        {
            if (amount <= 0) return;
            try
            {
                using var db = new AppDbContext();
                // Duplicates are matched by invoice number in a Receipt narration together with
                // the same amount: a payment is posted while its receipts number fewer than the
                // stored payments of that amount, so equal instalments are each posted.
                bool exists = db.JournalVouchers.Count(v => v.VoucherType == "Receipt" && v.Narration != null && v.Narration.Contains($"Invoice #{invoiceNo} — ") && v.TotalAmount == amount)
                    >= db.Payments.Count(p => p.Invoice != null && p.Invoice.InvoiceNo == invoiceNo && p.Amount == amount);
                // Because the count is compared with rows already in Payments, the payment must be
                // saved before this call. With no stored payment of that amount, both counts are
                // zero and nothing is posted. Example: two stored payments of 500 and one matching
                // receipt give 1 < 2, so a second receipt is posted.
                if (exists) return;

                Account? cashBankAcc = null;
                if (destAccountId.HasValue)
                {
                    cashBankAcc = db.Accounts.Find(destAccountId.Value);
                }

                if (cashBankAcc == null)
                {
                    string cashBankAccName = mode == "Bank" || mode == "Card" || mode == "UPI" || mode == "BankTransfer" || mode == "Cheque" ? "Bank Account" : "Cash";
                    cashBankAcc = db.Accounts.FirstOrDefault(a => a.AccountName == cashBankAccName);
                }
                if (cashBankAcc == null) return;

                Account? creditAcc;
                string narration;

                // Cafe invoices that are not room bookings credit Cafe Revenue directly,
                // recognising income when payment arrives. Every other case credits Accounts
                // Receivable, reducing the balance the sale voucher debited there.
                if (isCafe && !isRoomBooking)
                {
                    creditAcc = db.Accounts.FirstOrDefault(a => a.AccountName == "Cafe Revenue");
                    narration = $"Cafe Sale — Invoice #{invoiceNo} — {guestName}";
                }
                else
                {
                    creditAcc = db.Accounts.FirstOrDefault(a => a.AccountName == "Accounts Receivable");
                    narration = $"Receivable Cleared — Invoice #{invoiceNo} — {guestName}";
                }

                if (creditAcc == null) return;

                var accService = new AccountingService();
                // In every branch the voucher narration contains Invoice #number followed by a
                // spaced dash, which is the text the duplicate count searches for. Its label tests
                // isCafe first, unlike the choice of credit account above.
                var voucher = new JournalVoucher
                {
                    VoucherNo = accService.GenerateVoucherNo("Receipt"),
                    VoucherType = "Receipt",
                    VoucherDate = DateTime.Now,
                    Narration = $"Payment Received — {(isCafe ? "Cafe" : (isRoomBooking ? "Room" : "Party Hall"))} Invoice #{invoiceNo} — {guestName}",
                    IsPosted = true,
                    TotalAmount = amount,
                    CreatedAt = DateTime.Now
                };

                voucher.Entries.Add(new JournalEntry
                {
                    AccountId = cashBankAcc.Id,
                    DrAmount = amount,
                    CrAmount = 0,
                    Narration = $"Payment via {mode} — Invoice #{invoiceNo}"
                });

                voucher.Entries.Add(new JournalEntry
                {
                    AccountId = creditAcc.Id,
                    DrAmount = 0,
                    CrAmount = amount,
                    Narration = narration
                });

                db.JournalVouchers.Add(voucher);
                db.SaveChanges();
            }
            catch { }
        }

        public static void AutoPostRefund(string bookingNo, string guestName, decimal amount, string mode, bool isRoomBooking)
        {
            // Posts a refund on every call with no duplicate check, so repeated calls record
            // repeated refunds. The cash or bank account comes from the mode alone.
            if (amount <= 0) return;
            try
            {
                using var db = new AppDbContext();
                string cashBankAccName = mode == "Bank" || mode == "Card" || mode == "UPI" || mode == "BankTransfer" || mode == "Cheque" ? "Bank Account" : "Cash";
                var cashBankAcc = db.Accounts.FirstOrDefault(a => a.AccountName == cashBankAccName);
                if (cashBankAcc == null) return;

                var advanceAcc = db.Accounts.FirstOrDefault(a => a.AccountName == "Advance From Customers");
                if (advanceAcc == null) return;

                var accService = new AccountingService();
                // Voucher type Payment gives the number the PV prefix.
                var voucher = new JournalVoucher
                {
                    VoucherNo = accService.GenerateVoucherNo("Payment"),
                    VoucherType = "Payment",
                    VoucherDate = DateTime.Now,
                    Narration = $"Refund / Reversal of Advance for {(isRoomBooking ? "Room" : "Party Hall")} Booking {bookingNo} - {guestName}",
                    IsPosted = true,
                    TotalAmount = amount,
                    CreatedByUserId = null,
                    CreatedAt = DateTime.Now
                };

                // The refund is debited to Advance From Customers, where the advance was credited.
                voucher.Entries.Add(new JournalEntry
                {
                    AccountId = advanceAcc.Id,
                    DrAmount = amount,
                    CrAmount = 0,
                    Narration = "Advance Refunded / Booking Cancelled"
                });

                // The credit to cash or bank records the money leaving.
                voucher.Entries.Add(new JournalEntry
                {
                    AccountId = cashBankAcc.Id,
                    DrAmount = 0,
                    CrAmount = amount,
                    Narration = "Advance Refunded / Booking Cancelled"
                });

                db.JournalVouchers.Add(voucher);
                db.SaveChanges();
            }
            catch { }
        }

        // ── DAILY SUMMARY REPORT ──────────────────────────────────────────
        public DailySummaryReport GetDailySummary(DateTime from, DateTime to)
        {
            var report = new DailySummaryReport();
            using var db = new AppDbContext();

            var allGroups = db.AccountGroups.AsNoTracking().ToDictionary(g => g.Id);

            // Only posted, non-voided vouchers dated inside the inclusive range are read, each
            // with every line, its account and that account's direct group.
            var vouchers = db.JournalVouchers
                .AsNoTracking()
                .Include(v => v.Entries)
                    .ThenInclude(e => e.Account)
                        .ThenInclude(a => a.Group)
                .Where(v => v.VoucherDate >= from && v.VoucherDate <= to && v.IsPosted && !v.IsVoided)
                .OrderBy(v => v.VoucherDate)
                .ToList();

            foreach (var v in vouchers)
            {
                // The mode shown for all of a voucher's items is the name of its first line on an
                // account whose own group is Cash & Bank. It is N/A when there is none, as in a
                // credit sale to Accounts Receivable.
                string paymentMode = v.Entries.FirstOrDefault(e => e.Account?.Group?.GroupName == "Cash & Bank")?.Account?.AccountName ?? "N/A";

                foreach (var entry in v.Entries)
                {
                    if (entry.Account?.Group != null)
                    {
                        string groupName = entry.Account.Group.GroupName;

                        var curr = entry.Account.Group;
                        var visited = new HashSet<int>();
                        // The visited set stops the climb if parent links loop back, and a missing
                        // parent ends it early. The group reached supplies the nature, as in
                        // GetAccountNature.
                        while (curr.ParentGroupId != null && !visited.Contains(curr.Id))
                        {
                            visited.Add(curr.Id);
                            if (!allGroups.TryGetValue(curr.ParentGroupId.Value, out var parent)) break;
                            curr = parent;
                        }
                        string nature = curr?.GroupName ?? string.Empty;

                        // Each line lands in at most one category, tested in this order: income
                        // credits, then expense debits, then debits to accounts whose direct
                        // group, not top group, is Fixed Assets. Income debits, expense credits
                        // and all other lines are ignored.
                        if (nature == "Income" && entry.CrAmount > 0)
                        {
                            var item = new DailySummaryItem
                            {
                                Date = v.VoucherDate,
                                VoucherNo = v.VoucherNo,
                                VoucherType = v.VoucherType,
                                Particulars = string.IsNullOrEmpty(entry.Narration) ? v.Narration : entry.Narration,
                                Category = "Income",
                                IncomeAmount = entry.CrAmount,
                                Mode = paymentMode
                            };
                            report.Items.Add(item);
                            report.TotalIncome += entry.CrAmount;
                        }
                        else if (nature == "Expenses" && entry.DrAmount > 0)
                        {
                            var item = new DailySummaryItem
                            {
                                Date = v.VoucherDate,
                                VoucherNo = v.VoucherNo,
                                VoucherType = v.VoucherType,
                                Particulars = string.IsNullOrEmpty(entry.Narration) ? v.Narration : entry.Narration,
                                Category = "Expense",
                                ExpenseAmount = entry.DrAmount,
                                Mode = paymentMode
                            };
                            report.Items.Add(item);
                            report.TotalExpenses += entry.DrAmount;
                        }
                        else if (groupName == "Fixed Assets" && entry.DrAmount > 0)
                        {
                            var item = new DailySummaryItem
                            {
                                Date = v.VoucherDate,
                                VoucherNo = v.VoucherNo,
                                VoucherType = v.VoucherType,
                                Particulars = string.IsNullOrEmpty(entry.Narration) ? v.Narration : entry.Narration,
                                Category = "Asset Purchase",
                                AssetPurchaseAmount = entry.DrAmount,
                                Mode = paymentMode
                            };
                            report.Items.Add(item);
                            report.TotalAssetPurchases += entry.DrAmount;
                        }
                    }
                }
            }

            // Worked out from the categorized lines, not from cash or bank lines, so a credit sale
            // still raises it. Example: income of 5000, expenses of 1200 and asset purchases of
            // 800 give 3000.
            report.NetCashBankChange = report.TotalIncome - report.TotalExpenses - report.TotalAssetPurchases;
            // Counts items, which are lines rather than vouchers, so a voucher with two income
            // lines counts twice.
            report.TotalTransactionsCount = report.Items.Count;
            return report;
        }
    }
}
