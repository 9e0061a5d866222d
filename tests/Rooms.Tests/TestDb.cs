using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Rooms.Data;
using Rooms.Helpers;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rooms.Tests;

/// <summary>
/// Puts every new AppDbContext on a fresh in-memory database seeded as the initializer seeds it
/// (users, chart of accounts, rooms, halls), and the settings file in a temporary folder.
/// </summary>
public abstract class TestDb
{
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        var dir = Path.Combine(Path.GetTempPath(), "rooms-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }

    protected TestDb()
    {
        var name = Guid.NewGuid().ToString();
        AppDbContext.TestProvider = o => o.UseInMemoryDatabase(name);
        SettingsManager.Save(new AppSettings());
        SessionManager.Logout();

        using var db = new AppDbContext();
        foreach (var seed in new[] { "SeedUsers", "SeedAccountGroups", "SeedSystemAccounts", "SeedRooms", "SeedPartyHalls" })
            typeof(DatabaseInitializer).GetMethod(seed, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { db });
    }

    protected static int AccountId(string name)
    {
        using var db = new AppDbContext();
        return db.Accounts.Single(a => a.AccountName == name).Id;
    }
}
