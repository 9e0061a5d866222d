namespace Rooms.Models
{
    public class PartyHall
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Capacity { get; set; } = 100;
        public decimal BaseRate { get; set; }
        public bool IsActive { get; set; } = true;
    }
}
