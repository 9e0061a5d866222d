/*
 * Exercises the double-entry ledger through AccountingService on the database prepared by the
 * TestDb base. It covers posting and numbering vouchers, ledger and report totals, and moving and
 * deleting account groups. It also checks that voided vouchers stay out of reports, and covers
 * automatic postings made by bookings, invoices and the static AutoPost methods. Most tests post
 * through the Post helper, which always builds a balanced pair of lines, and then read balances
 * back through the report methods, so each assertion checks the write path and the read path
 * together.
 */
using Rooms.Data;
using Rooms.Models;
using Rooms.Services;

namespace Rooms.Tests;

public class AccountingTests : TestDb
{
    private readonly AccountingService _accounts = new();

    /// <summary>
    /// Builds a voucher with one debit line and one credit line of the same amount, so every
    /// voucher it posts balances. The voucher returned carries the number and posted flag that
    /// PostVoucher set.
    /// </summary>
    private JournalVoucher Post(string type, string drAccount, string crAccount, decimal amount, DateTime date) =>
        _accounts.PostVoucher(new JournalVoucher
        {
            VoucherType = type,
            VoucherDate = date,
            Narration = $"{drAccount} / {crAccount}",
            Entries =
            {
                new JournalEntry { AccountId = AccountId(drAccount), DrAmount = amount },
                new JournalEntry { AccountId = AccountId(crAccount), CrAmount = amount }
            }
        });

    [Fact]
    public void BalancedVoucherIsPostedAndUnbalancedOneRefused()
    {
        var posted = Post("Receipt", "Cash", "Room Booking Income", 1000, DateTime.Today);
        Assert.True(posted.IsPosted);
        // Receipt vouchers are expected to be numbered RV, then the current year and month, then a
        // four-digit sequence, so the first receipt of the month ends in 0001.
        Assert.Equal($"RV{DateTime.Now:yyyyMM}0001", posted.VoucherNo);
        Assert.Equal(1000, posted.TotalAmount);

        var unbalanced = new JournalVoucher
        {
            Entries =
            {
                new JournalEntry { AccountId = AccountId("Cash"), DrAmount = 100 },
                new JournalEntry { AccountId = AccountId("Laundry Expense"), CrAmount = 90 }
            }
        };
        // Debits of 100 against credits of 90 must be refused. The single voucher left afterwards
        // shows the refused one stored nothing.
        Assert.Throws<InvalidOperationException>(() => _accounts.PostVoucher(unbalanced));
        Assert.Single(_accounts.GetAllVouchers());
    }

    [Fact]
    public void LedgerRunsTheBalanceAndTrialBalanceAgrees()
    {
        var today = DateTime.Today;
        Post("Receipt", "Cash", "Room Booking Income", 1000, today.AddDays(-2));
        Post("Payment", "Laundry Expense", "Cash", 300, today.AddDays(-1));

        // The ledger range starts after the receipt, so only the 300 payment is listed, yet its
        // running balance is 700. The 1000 debit posted before the range is carried in as the
        // opening balance, and 1000 - 300 leaves 700 on the debit side.
        var (entries, closing, type) = _accounts.GetLedger(AccountId("Cash"), today.AddDays(-1), today.AddDays(1));
        Assert.Equal(300, Assert.Single(entries).Cr);
        Assert.Equal(700, entries[0].Balance);
        Assert.Equal((700m, "Dr"), (closing, type));

        var trial = _accounts.GetTrialBalance(today);
        // Every posting is balanced, so total debits equal total credits across the trial balance.
        Assert.Equal(trial.Sum(t => t.DrAmount), trial.Sum(t => t.CrAmount));
        Assert.Equal(1000, trial.Single(t => t.AccountName == "Room Booking Income").CrAmount);

        var pandl = _accounts.GetProfitAndLoss(today.AddDays(-7), today);
        // Net profit is the 1000 of income less the 300 laundry expense.
        Assert.Equal(700, pandl.NetProfit);
    }

    [Fact]
    public void AccountAndGroupMovedToAnotherGroupAreStored()
    {
        var fixedAssets = _accounts.GetAllGroups().Single(g => g.GroupName == "Fixed Assets");
        var cash = _accounts.GetAllAccounts().Single(a => a.AccountName == "Cash");
        cash.GroupId = fixedAssets.Id;
        _accounts.SaveAccount(cash);
        Assert.Equal(fixedAssets.Id, _accounts.GetAllAccounts().Single(a => a.AccountName == "Cash").GroupId);

        // Cash & Bank is looked up among the subgroups of the root groups, so it has to be seeded
        // directly below a root group.
        var cashAndBank = _accounts.GetRootGroups().SelectMany(g => g.SubGroups).Single(g => g.GroupName == "Cash & Bank");
        cashAndBank.ParentGroupId = fixedAssets.Id;
        _accounts.SaveGroup(cashAndBank);
        Assert.Equal(fixedAssets.Id, _accounts.GetAllGroups().Single(g => g.GroupName == "Cash & Bank").ParentGroupId);
    }

    [Fact]
    public void SystemAndNonEmptyGroupsAreNotDeleted()
    {
        var cashAndBank = _accounts.GetAllGroups().Single(g => g.GroupName == "Cash & Bank");
        // DeleteGroup on a seeded system group returns without throwing and leaves the group in
        // place.
        _accounts.DeleteGroup(cashAndBank.Id);
        Assert.Contains(_accounts.GetAllGroups(), g => g.Id == cashAndBank.Id);

        var kitchen = new AccountGroup { GroupName = "Kitchen Expenses", ParentGroupId = cashAndBank.ParentGroupId, Nature = "Dr" };
        _accounts.SaveGroup(kitchen);
        _accounts.SaveAccount(new Account { AccountName = "Gas Cylinders", GroupId = kitchen.Id });
        // kitchen.Id is read after SaveGroup, so the save is expected to fill in the new Id. A
        // group that still holds an account is refused with an exception rather than skipped.
        Assert.Throws<InvalidOperationException>(() => _accounts.DeleteGroup(kitchen.Id));

        var empty = new AccountGroup { GroupName = "Spare", Nature = "Dr" };
        _accounts.SaveGroup(empty);
        _accounts.DeleteGroup(empty.Id);
        Assert.DoesNotContain(_accounts.GetAllGroups(), g => g.Id == empty.Id);
    }

    [Fact]
    public void VoidedVoucherIsLeftOutOfEveryReport()
    {
        var today = DateTime.Today;
        Post("Receipt", "Cash", "Room Booking Income", 1000, today);
        var laundry = Post("Payment", "Laundry Expense", "Cash", 300, today);
        // The payment is voided straight through the context rather than the service. This means
        // the test checks that every report filters on IsVoided, with no reversing entry involved.
        using (var db = new AppDbContext())
        {
            var v = db.JournalVouchers.Find(laundry.Id)!;
            v.IsVoided = true;
            v.VoidedAt = DateTime.Now;
            db.SaveChanges();
        }
        var (from, to) = (today.AddDays(-1), today.AddDays(1));

        // With the 300 payment voided, cash keeps its full 1000, no expense or payment appears,
        // and the cash flow lists only the receipt.
        Assert.Equal(1000, _accounts.GetTrialBalance(to).Single(t => t.AccountName == "Cash").DrAmount);
        Assert.Equal(0, _accounts.GetProfitAndLoss(from, to).TotalExpenses);
        Assert.Equal(1000, _accounts.GetBalanceSheet(to).TotalAssets);
        Assert.Single(_accounts.GetCashOrBankFlow("Cash", from, to));
        Assert.Equal(0, _accounts.GetReceiptsPayments(from, to).TotalPayments);
        Assert.Equal(0, _accounts.GetDailySummary(from, to).TotalExpenses);
    }

    [Fact]
    public void AutomaticSaleVouchersGetTheirOwnNumbersAndShowInTheDailySummary()
    {
        var bookings = new BookingService();
        var invoices = new InvoiceService();
        var guest = bookings.SaveGuest(new Guest { Name = "Irfan Ali" });
        // The expected counts below assume exactly two seeded rooms at 1500 a day. Each one-night
        // booking and its invoice produce one automatic sale voucher.
        foreach (var room in bookings.GetAllRooms().Where(r => r.RatePerDay == 1500m))
        {
            var booking = bookings.CreateBooking(new Booking { GuestId = guest.Id, RoomId = room.Id, CheckIn = DateTime.Today, CheckOut = DateTime.Today.AddDays(1) });
            invoices.GenerateInvoiceFromBooking(booking.Id);
        }
        var journal = Post("Journal", "Cash", "Room Booking Income", 50, DateTime.Today);

        var numbers = _accounts.GetAllVouchers().Select(v => v.VoucherNo).ToList();
        // Three distinct numbers show that the two SV sale vouchers and the manual journal voucher
        // never share a number.
        Assert.Equal(3, numbers.Distinct().Count());
        Assert.Equal(2, numbers.Count(n => n.StartsWith("SV")));

        var summary = _accounts.GetDailySummary(DateTime.Today, DateTime.Today.AddDays(1));
        // Income is 1500 + 1500 from the two room sales plus the 50 journal, 3050 in all, across
        // three transactions.
        Assert.Equal(3050, summary.TotalIncome);
        Assert.Equal(3, summary.TotalTransactionsCount);
        Assert.Contains(summary.Items, i => i.VoucherNo == journal.VoucherNo);
    }

    [Fact]
    public void AutomaticPostingsTellANumberFromALongerOneThatStartsWithIt()
    {
        // INV-1 is a prefix of INV-10, and B1 is a prefix of B12. Posting the shorter reference
        // after the longer one must still post, so the receivable ends at 2 × 500 = 1000 and cash
        // at 2 × 300 = 600.
        AccountingService.AutoPostInvoiceSale("INV-10", "Irfan Ali", 500, 0, 0, true);
        AccountingService.AutoPostInvoiceSale("INV-1", "Irfan Ali", 500, 0, 0, true);
        AccountingService.AutoPostAdvancePayment("B12", "Irfan Ali", 300, "Cash", true);
        AccountingService.AutoPostAdvancePayment("B1", "Irfan Ali", 300, "Cash", true);

        Assert.Equal(1000, _accounts.GetAccountBalance(AccountId("Accounts Receivable")));
        Assert.Equal(600, _accounts.GetAccountBalance(AccountId("Cash")));
    }
}
