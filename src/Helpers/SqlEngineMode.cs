namespace Rooms.Helpers
{
    public enum SqlEngineMode
    {
        LocalDb = 0,
        LocalSqlServer = 1,
        RemoteSqlServer = 2
    }

    /// <summary>
    /// Outcome of DatabaseConnectionHelper.TestConnection.
    /// </summary>
    public class ConnectionTestResult
    {
        public bool Success { get; set; }
        public bool DatabaseExists { get; set; }
        public string NormalizedConnectionString { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }
}
