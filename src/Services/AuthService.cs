using Rooms.Data;
using Rooms.Helpers;
using Rooms.Models;

namespace Rooms.Services;

/// <summary>
/// Passwords are stored in User.PasswordHash as BCrypt hashes, the form the initializer seeds and
/// converts them to.
/// </summary>
public class AuthService
{
    public (bool Success, string Message, User? User) Login(string username, string password)
    {
        using var db = new AppDbContext();
        var user = db.Users.FirstOrDefault(u => u.Username == (username ?? string.Empty).Trim());
        if (user == null || !BCrypt.Net.BCrypt.Verify(password, user.PasswordHash))
            return (false, "Invalid username or password.", null);
        if (!user.IsActive)
            return (false, "This user account is inactive. Please contact the administrator.", null);

        SessionManager.CurrentUser = user;
        return (true, $"Welcome, {user.FullName}!", user);
    }

    public List<User> GetAllUsers()
    {
        using var db = new AppDbContext();
        return db.Users.OrderBy(u => u.Username).ToList();
    }

    public void ToggleUserStatus(int userId)
    {
        using var db = new AppDbContext();
        var user = db.Users.Find(userId);
        if (user == null) return;
        user.IsActive = !user.IsActive;
        db.SaveChanges();
    }

    public void ResetPassword(int userId, string newPassword)
    {
        using var db = new AppDbContext();
        var user = db.Users.Find(userId);
        if (user == null) return;
        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword);
        db.SaveChanges();
    }

    public void CreateUser(string username, string password, string fullName, string role)
    {
        using var db = new AppDbContext();
        db.Users.Add(new User { Username = username, PasswordHash = BCrypt.Net.BCrypt.HashPassword(password), FullName = fullName, Role = role, IsActive = true });
        db.SaveChanges();
    }
}
