namespace Rooms.Models
{
    public class Room
    {
        public int Id { get; set; }
        public string RoomNumber { get; set; } = string.Empty;
        public string RoomType { get; set; } = string.Empty;
        public string? Floor { get; set; }
        public int Capacity { get; set; }
        public decimal RatePerDay { get; set; }
        public decimal? ExtraBedRate { get; set; }
        public string Status { get; set; } = "Available"; // Available, Occupied, Maintenance
        public bool IsActive { get; set; } = true;
        public string? Description { get; set; }
    }
}
