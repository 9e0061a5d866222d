/*
 * Checks login against the seeded admin and against users created through AuthService, with
 * SessionManager holding the logged-in user. It also checks that settings saved through
 * SettingsManager come back after the cache is cleared, including when the database half of a save
 * fails.
 */
using Rooms.Helpers;
using Rooms.Services;

namespace Rooms.Tests;

public class AuthAndSettingsTests : TestDb
{
    private readonly AuthService _auth = new();

    [Fact]
    public void LoginAcceptsTheSeededAdminAndRefusesAWrongPasswordOrAnInactiveUser()
    {
        // A refused login must leave no user in the session.
        Assert.False(_auth.Login("admin", "wrong").Success);
        Assert.Null(SessionManager.CurrentUser);

        var (success, _, user) = _auth.Login("admin", "Admin@123");
        Assert.True(success);
        Assert.Equal("Admin", user!.Role);
        Assert.Same(user, SessionManager.CurrentUser);
        // Stored hashes must not contain the plain password text.
        Assert.DoesNotContain(_auth.GetAllUsers(), u => u.PasswordHash.Contains("@123"));
        // Logout clears the session, so the later null checks test the refused login and not this
        // one.
        SessionManager.Logout();

        _auth.CreateUser("desk", "secret1", "Front Desk", "Receptionist");
        var desk = _auth.GetAllUsers().Single(u => u.Username == "desk");
        _auth.ToggleUserStatus(desk.Id);
        Assert.False(_auth.Login("desk", "secret1").Success);
        Assert.Null(SessionManager.CurrentUser);

        _auth.ToggleUserStatus(desk.Id);
        _auth.ResetPassword(desk.Id, "Admin@123");
        Assert.True(_auth.Login("desk", "Admin@123").Success);
        // The $2a$ prefix marks a bcrypt hash, so a reset password is stored hashed.
        Assert.StartsWith("$2a$", _auth.GetAllUsers().Single(u => u.Username == "desk").PasswordHash);
    }

    [Fact]
    public void SavedSettingsComeBackAndAFailedDatabaseWriteIsThrownWithTheFileInForce()
    {
        var settings = SettingsManager.Load();
        settings.CompanyName = "Lakeview Inn";
        settings.Roles.Add(new RoleConfig { RoleName = "Cashier", Visibility = { ShowUsersModule = false } });
        SettingsManager.Save(settings);
        // ClearCache forces the next Load to read the stored settings instead of returning the
        // cached object.
        SettingsManager.ClearCache();

        var loaded = SettingsManager.Load();
        Assert.Equal("Lakeview Inn", loaded.CompanyName);
        Assert.False(loaded.Roles.Single(r => r.RoleName == "Cashier").Visibility.ShowUsersModule);

        loaded.IsDbConfigured = true;
        loaded.DbConnectionString = "Server=localhost,1;Database=RoomsBookingDB;Connect Timeout=1";
        // Port 1 with a one-second timeout is expected to be unreachable, so the database write
        // throws. The local file still keeps both the company name and the new connection string.
        Assert.ThrowsAny<Microsoft.Data.SqlClient.SqlException>(() => SettingsManager.Save(loaded));
        SettingsManager.ClearCache();
        Assert.Equal("Lakeview Inn", SettingsManager.Load().CompanyName);
        Assert.Equal(loaded.DbConnectionString, SettingsManager.LoadLocal().DbConnectionString);
    }
}
