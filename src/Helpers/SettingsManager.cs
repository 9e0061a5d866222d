using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;

namespace Rooms.Helpers
{
    /// <summary>
    /// The local file holds every setting, the connection string among them. Save also keeps a copy
    /// of the rest in ARC_SystemSettings (one row per setting, the value as JSON), which Load lays
    /// over the file; a database that cannot be reached leaves the file's values in force.
    /// </summary>
    public static class SettingsManager
    {
        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RoomsBookingManager",
            "settings.json");

        // These point the program at its database, so only the local file may hold them.
        private static readonly string[] LocalOnlyKeys = { nameof(AppSettings.DbConnectionString), nameof(AppSettings.IsDbConfigured) };

        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        private static AppSettings? _cached;

        public static bool SettingsFileExists() => File.Exists(SettingsPath);

        /// <summary>
        /// A missing or unreadable file gives the defaults.
        /// </summary>
        public static AppSettings LoadLocal()
        {
            try
            {
                if (File.Exists(SettingsPath))
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
            }
            catch { }
            return new AppSettings();
        }

        public static void SaveLocalOnly(AppSettings settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
        }

        public static AppSettings Load()
        {
            if (_cached != null) return _cached;

            var local = LoadLocal();
            if (!local.IsDbConfigured) return _cached = local;

            try
            {
                var merged = JsonSerializer.SerializeToNode(local)!.AsObject();
                using var conn = new SqlConnection(DatabaseConnectionHelper.NormalizeConnectionString(local.DbConnectionString));
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT SettingKey, SettingValue FROM ARC_SystemSettings";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string key = reader.GetString(0);
                        if (!LocalOnlyKeys.Contains(key))
                            merged[key] = JsonNode.Parse(reader.GetString(1));
                    }
                }
                _cached = merged.Deserialize<AppSettings>() ?? local;
            }
            catch
            {
                _cached = local;
            }
            return _cached;
        }

        public static void Save(AppSettings settings)
        {
            SaveLocalOnly(settings);
            _cached = settings;
            if (!settings.IsDbConfigured) return;

            // A failed database write is thrown to the caller, which reports it.
            using var conn = new SqlConnection(DatabaseConnectionHelper.NormalizeConnectionString(settings.DbConnectionString));
            conn.Open();
            foreach (var pair in JsonSerializer.SerializeToNode(settings)!.AsObject())
            {
                if (LocalOnlyKeys.Contains(pair.Key)) continue;
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    UPDATE ARC_SystemSettings SET SettingValue = @value WHERE SettingKey = @key;
                    IF @@ROWCOUNT = 0 INSERT INTO ARC_SystemSettings (SettingKey, SettingValue) VALUES (@key, @value);";
                cmd.Parameters.AddWithValue("@key", pair.Key);
                cmd.Parameters.AddWithValue("@value", pair.Value?.ToJsonString() ?? "null");
                cmd.ExecuteNonQuery();
            }
        }

        public static void ClearCache()
        {
            _cached = null;
        }
    }
}
