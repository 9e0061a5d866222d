/*
 * Sellable item with a category, unit price, tax percentage, decimal stock quantity, availability
 * flag and a type string saying where it can be sold.
 */
namespace Rooms.Models
{
    public class CafeProduct
    {
        public int Id { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public decimal Price { get; set; }
        public decimal TaxPercent { get; set; }
        public decimal StockQuantity { get; set; } = 0;
        public bool IsAvailable { get; set; } = true;
        public string ProductType { get; set; } = "Both"; // Both, Room, Cafe
    }
}
