namespace Rooms.Views.Rooms
{
    /// <summary>
    /// One line of the cafe POS cart.
    /// </summary>
    public class CartItem
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public decimal Price { get; set; }
        public decimal TaxPercent { get; set; }
        public decimal Qty { get; set; }
        public decimal TotalAmount => Price * Qty;
    }
}
