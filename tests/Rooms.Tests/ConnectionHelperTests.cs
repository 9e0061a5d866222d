/*
 * Checks how DatabaseConnectionHelper reads SQL Server connection strings: which engine mode a
 * string points at, and how NormalizeConnectionString rewrites it for each kind of server. The
 * class does not derive from TestDb and opens no connection. Each result is parsed back with
 * SqlConnectionStringBuilder so single settings can be compared.
 */
using Microsoft.Data.SqlClient;
using Rooms.Helpers;

namespace Rooms.Tests;

public class ConnectionHelperTests
{
    /// <summary>
    /// Empty or unparsable input falls back to LocalDb rather than failing.
    /// </summary>
    [Theory]
    [InlineData(@"Data Source=(localdb)\MSSQLLocalDB;Initial Catalog=RoomsBookingDB", SqlEngineMode.LocalDb)]
    [InlineData(@"Server=.\SQLEXPRESS;Database=RoomsBookingDB;Integrated Security=True", SqlEngineMode.LocalSqlServer)]
    [InlineData("Server=db.example.com,1433;Database=RoomsBookingDB;User Id=sa;Password=x", SqlEngineMode.RemoteSqlServer)]
    [InlineData("", SqlEngineMode.LocalDb)]
    [InlineData("not a connection string", SqlEngineMode.LocalDb)]
    public void DetectsTheEngineFromTheServerPart(string connStr, SqlEngineMode expected)
    {
        Assert.Equal(expected, DatabaseConnectionHelper.DetectModeFromConnectionString(connStr));
    }

    [Fact]
    public void NormalizesPerKindOfServer()
    {
        var blank = new SqlConnectionStringBuilder(DatabaseConnectionHelper.NormalizeConnectionString(""));
        Assert.Equal(DatabaseConnectionHelper.DefaultLocalDbServer, blank.DataSource);
        Assert.Equal(DatabaseConnectionHelper.DefaultDatabaseName, blank.InitialCatalog);
        // A blank string becomes the default LocalDb server and default database, with encryption
        // off.
        Assert.False(blank.Encrypt);

        var local = new SqlConnectionStringBuilder(DatabaseConnectionHelper.NormalizeConnectionString(@"Server=.\SQLEXPRESS;Integrated Security=True;MultipleActiveResultSets=True"));
        Assert.True(local.TrustServerCertificate);
        // A local server gets its certificate trusted, MARS forced off even when asked for, a
        // 6-second connect timeout and a 1-second retry interval.
        Assert.False(local.MultipleActiveResultSets);
        Assert.Equal(6, local.ConnectTimeout);
        Assert.Equal(1, local.ConnectRetryInterval);
        Assert.Equal(DatabaseConnectionHelper.DefaultDatabaseName, local.InitialCatalog);

        var remoteRaw = "Server=db.example.com,1433;Database=Hotel;User Id=sa;Password=x;TrustServerCertificate=False";
        var remote = new SqlConnectionStringBuilder(DatabaseConnectionHelper.NormalizeConnectionString(remoteRaw));
        // A remote server keeps its explicit TrustServerCertificate=False and its own database,
        // with a longer 10-second timeout and a 2-second retry interval.
        Assert.False(remote.TrustServerCertificate);
        Assert.Equal(10, remote.ConnectTimeout);
        Assert.Equal(2, remote.ConnectRetryInterval);
        Assert.Equal("Hotel", remote.InitialCatalog);

        var once = DatabaseConnectionHelper.NormalizeConnectionString(remoteRaw);
        // Normalizing an already normalized string gives it back unchanged, and the catalog
        // argument replaces the database name.
        Assert.Equal(once, DatabaseConnectionHelper.NormalizeConnectionString(once));
        Assert.Equal("master", new SqlConnectionStringBuilder(DatabaseConnectionHelper.NormalizeConnectionString(once, 3, "master")).InitialCatalog);
    }
}
