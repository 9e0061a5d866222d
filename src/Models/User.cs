namespace Rooms.Models
{
    public class User
    {
        public int Id { get; set; }
        public string Username { get; set; } = string.Empty;
        public string PasswordHash { get; set; } = string.Empty; // BCrypt hash; the initializer hashes any plain text left
        public string FullName { get; set; } = string.Empty;
        public string Role { get; set; } = "Receptionist";
        public bool IsActive { get; set; } = true;
    }
}
