namespace Rooms.Services;

/// <summary>
/// Filled by AccountingService.GetDailySummary.
/// </summary>
public class DailySummaryReport
{
    public List<DailySummaryItem> Items { get; set; } = new();
    public decimal TotalIncome { get; set; }
    public decimal TotalExpenses { get; set; }
    public decimal TotalAssetPurchases { get; set; }
    public decimal NetCashBankChange { get; set; }
    public int TotalTransactionsCount { get; set; }
}

public class DailySummaryItem
{
    public DateTime Date { get; set; }
    public string VoucherNo { get; set; } = string.Empty;
    public string VoucherType { get; set; } = string.Empty;
    public string? Particulars { get; set; }
    public string Category { get; set; } = string.Empty; // Income, Expense, Asset Purchase
    public decimal IncomeAmount { get; set; }
    public decimal ExpenseAmount { get; set; }
    public decimal AssetPurchaseAmount { get; set; }
    public string Mode { get; set; } = string.Empty;
}
