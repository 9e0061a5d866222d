/*
 * Tracks and enforces this machine's licence. GetLicenseStatus loads the stored state, creating a
 * trial on first run, raises the highest date seen, saves it back and classifies it.
 * ActivateLicense compares a typed key with keys recomputed from the hardware id and stores it on
 * a match. Each check rebuilds the expected key through Signature from the hardware id (plus the
 * date for expiry keys), so a stored key counts only while both still match. Every public
 * operation loads, changes and saves the same JSON file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.VisualBasic;

namespace Rooms.Services
{
    public enum LicenseType
    {
        Trial = 0,
        Lifetime = 1,
        Expired = 2,
        ClockTampered = 3
    }

    public enum LicenseMode
    {
        Trial = 0,
        ExpiryKey = 1,
        Lifetime = 2
    }

    // Result object to pass to Views (XAML)
    public class LicenseStatusResult
    {
        public LicenseType Type { get; set; }
        public LicenseMode Mode { get; set; }
        public int TotalTrialDays { get; set; } // For "of 15 Days"
        public int DaysRemaining { get; set; }
        public DateTime ExpirationDate { get; set; }
        /// <summary>
        /// Expiry-key licences also report Type Trial while in date, so IsValid is true for them as
        /// well.
        /// </summary>
        public bool IsValid => Type == LicenseType.Trial || Type == LicenseType.Lifetime;
        public string HardwareId { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    // Internal storage model
    public class LicenseData
    {
        public LicenseMode Mode { get; set; }
        public bool IsActivated { get; set; }
        public string HardwareId { get; set; } = string.Empty;
        /// <summary>
        /// Set at construction; on deserialisation these defaults survive only for properties
        /// missing from the JSON.
        /// </summary>
        public DateTime FirstRunDate { get; set; } = DateTime.Now;
        public DateTime LastRunDate { get; set; } = DateTime.Now;
        public DateTime MaxRecordedDate { get; set; } = DateTime.Now; // For Rollback Logic
        public DateTime ExpiryDate { get; set; } = DateTime.Now.AddDays(15);
        public int TrialDays { get; set; } = 15;
        public string ActivationKey { get; set; } = string.Empty;
        public bool IsClockTampered { get; set; }
        public DateTime? TamperDetectedDate { get; set; }
    }

    /// <summary>
    /// The licence state of this machine, kept as JSON beside the program's other files. A first
    /// run starts a 15-day trial. Keys are bound to the hardware id with a keyed hash: a lifetime
    /// key, or an expiry key that carries its date. A clock set back behind the highest date seen
    /// locks the program until the developer clears it.
    /// </summary>
    public static class LicenseService
    {
        /// <summary>
        /// Per-user location; each Windows user on the machine gets a separate licence file.
        /// </summary>
        private static readonly string LicensePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RoomsBookingManager",
            "license.json");

        /// <summary>
        /// Derived from a fixed string, so every install signs with the same key and a generated
        /// key verifies wherever the hardware id matches.
        /// </summary>
        private static readonly byte[] SigningKey = SHA256.HashData(Encoding.UTF8.GetBytes("RoomsBookingManager/License/v1"));

        // A clock up to this far behind the highest date seen (time zone or daylight-saving
        // changes) is not taken for a rollback.
        private static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(24);

        public static LicenseStatusResult GetLicenseStatus()
        {
            string hardwareId = string.Empty;
            try
            {
                hardwareId = GetHardwareId();
                var data = LoadData();
                var now = DateTime.Now;

                // Example: with MaxRecordedDate at 10 March 12:00, a clock reading 9 March 11:00
                // (25 hours back) sets the lock, but 9 March 13:00 (23 hours back) does not. Once
                // set, the flag is never cleared here.
                if (!data.IsClockTampered && now < data.MaxRecordedDate - ClockTolerance)
                {
                    data.IsClockTampered = true;
                    data.TamperDetectedDate = now;
                }
                // While locked, the dates freeze. MaxRecordedDate only ever rises, so a tolerated
                // small step back does not lower the baseline.
                if (!data.IsClockTampered)
                {
                    data.LastRunDate = now;
                    if (now > data.MaxRecordedDate) data.MaxRecordedDate = now;
                }
                // Saved on every call so the new highest date and any lock persist even when
                // nothing else changed.
                SaveData(data);

                var result = new LicenseStatusResult
                {
                    Mode = data.Mode,
                    TotalTrialDays = data.TrialDays,
                    HardwareId = hardwareId,
                    ExpirationDate = data.ExpiryDate
                };

                // Checked first, so a lock overrides even a valid lifetime key.
                if (data.IsClockTampered)
                {
                    result.Type = LicenseType.ClockTampered;
                    result.Message = $"System clock rollback detected on {data.TamperDetectedDate:yyyy-MM-dd}. Access is locked.";
                }
                else if (data.IsActivated && data.Mode == LicenseMode.Lifetime && data.ActivationKey == GenerateLifetimeKey(hardwareId))
                {
                    result.Type = LicenseType.Lifetime;
                    result.ExpirationDate = DateTime.MaxValue;
                    result.Message = "Lifetime license activated on this computer.";
                }
                else if (data.Mode == LicenseMode.ExpiryKey && data.ActivationKey != GenerateExpiryKey(hardwareId, data.ExpiryDate))
                {
                    // A licence file copied from another computer carries that computer's key.
                    result.Type = LicenseType.Expired;
                    result.Message = "The license key does not belong to this computer. Please activate a license key to continue.";
                }
                else if (now < data.ExpiryDate)
                {
                    result.Type = LicenseType.Trial;
                    // Rounded up: 2.3 days left shows 3, and 0.1 shows 1. This branch never yields
                    // 0 because now is before ExpiryDate.
                    result.DaysRemaining = (int)Math.Ceiling((data.ExpiryDate - now).TotalDays);
                    result.Message = $"License active until {data.ExpiryDate:yyyy-MM-dd}.";
                }
                else
                {
                    result.Type = LicenseType.Expired;
                    result.Message = $"Your software license expired on {data.ExpiryDate:yyyy-MM-dd}. Please activate a license key to continue.";
                }
                return result;
            }
            catch (Exception ex)
            {
                // An unreadable licence never lets the program through.
                return new LicenseStatusResult
                {
                    Type = LicenseType.Expired,
                    HardwareId = hardwareId,
                    ExpirationDate = DateTime.Today,
                    Message = "License information could not be read: " + ex.Message
                };
            }
        }

        public static (bool Success, string Message) ActivateLicense(string key)
        {
            try
            {
                // Generated keys use upper-case hex, so lower-case or padded input still matches.
                key = (key ?? string.Empty).Trim().ToUpperInvariant();
                string hardwareId = GetHardwareId();
                var data = LoadData();

                if (key == GenerateLifetimeKey(hardwareId))
                {
                    data.IsActivated = true;
                    data.Mode = LicenseMode.Lifetime;
                    data.ActivationKey = key;
                    data.HardwareId = hardwareId;
                    SaveData(data);
                    return (true, "Lifetime license activated for this computer.");
                }

                // Expiry keys read EXP-yyyyMMdd-<signature>.
                string[] parts = key.Split('-', 3);
                if (parts.Length == 3 && parts[0] == "EXP"
                    && DateTime.TryParseExact(parts[1], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiry)
                    && key == GenerateExpiryKey(hardwareId, expiry))
                {
                    // Expiry dates parse at midnight, so a key for today is already refused.
                    // Activation leaves any clock-tamper lock in place.
                    if (expiry <= DateTime.Now)
                        return (false, $"This key expired on {expiry:yyyy-MM-dd}.");
                    // Expiry keys stay unactivated; GetLicenseStatus judges them through the
                    // ExpiryKey key check and the date check.
                    data.IsActivated = false;
                    data.Mode = LicenseMode.ExpiryKey;
                    data.ActivationKey = key;
                    data.HardwareId = hardwareId;
                    data.ExpiryDate = expiry;
                    SaveData(data);
                    return (true, $"License activated until {expiry:yyyy-MM-dd}.");
                }

                return (false, "Invalid activation key for this computer.");
            }
            catch (Exception ex)
            {
                return (false, "Activation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A stable id of this machine, from its name and processor.
        /// </summary>
        public static string GetHardwareId()
        {
            // A missing PROCESSOR_IDENTIFIER interpolates as empty. A new machine name changes the
            // id and invalidates stored keys.
            string source = $"{Environment.MachineName}|{Environment.ProcessorCount}|{Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")}";
            string hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
            // Keeps the first 16 of 64 hex characters in four groups of four.
            return $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}-{hex[12..16]}";
        }

        public static string GenerateLifetimeKey(string hardwareId) =>
            "LIFE-" + Signature($"{hardwareId}|LIFETIME");

        public static string GenerateExpiryKey(string hardwareId, DateTime expiryDate)
        {
            // Invariant culture keeps Gregorian digits on any machine; the time of day is dropped,
            // so any instant on the same date gives the same key.
            string date = expiryDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            return $"EXP-{date}-" + Signature($"{hardwareId}|EXPIRY|{date}");
        }

        /// <summary>
        /// The date is taken at midnight: from that moment the licence reads Expired. Any lifetime
        /// activation is dropped.
        /// </summary>
        public static void SetExpiryDate(DateTime expiryDate)
        {
            var data = LoadData();
            data.IsActivated = false;
            // Switching to Trial means the stored key is no longer checked; only the date decides.
            data.Mode = LicenseMode.Trial;
            data.ExpiryDate = expiryDate.Date;
            SaveData(data);
        }

        /// <summary>
        /// Mode is left as it is. Lifetime loses IsActivated, an expiry key fails its key or date
        /// check, and Trial fails the date check, so the next status reads Expired unless locked.
        /// </summary>
        public static void ForceExpire()
        {
            var data = LoadData();
            data.IsActivated = false;
            data.ExpiryDate = DateTime.Now;
            SaveData(data);
        }

        public static void ClearClockTamperLock()
        {
            var data = LoadData();
            data.IsClockTampered = false;
            data.TamperDetectedDate = null;
            // Resetting the highest date to the current clock makes a clock that was rolled back
            // the new baseline.
            data.LastRunDate = data.MaxRecordedDate = DateTime.Now;
            SaveData(data);
        }

        private static string Signature(string payload)
        {
            // Trimmed and upper-cased before hashing, so the case of the hardware id does not
            // matter.
            string hex = Convert.ToHexString(HMACSHA256.HashData(SigningKey, Encoding.UTF8.GetBytes(payload.Trim().ToUpperInvariant())));
            // First 20 hex characters in four groups of five, for example the tail of
            // LIFE-XXXXX-XXXXX-XXXXX-XXXXX.
            return $"{hex[..5]}-{hex[5..10]}-{hex[10..15]}-{hex[15..20]}";
        }

        private static LicenseData LoadData()
        {
            // A file holding JSON null throws here; malformed JSON throws from the deserializer.
            // Only GetLicenseStatus and ActivateLicense catch these; the other public methods pass
            // them to their caller.
            if (File.Exists(LicensePath))
                return JsonSerializer.Deserialize<LicenseData>(File.ReadAllText(LicensePath)) ?? throw new InvalidDataException("Empty license file.");

            var data = new LicenseData { Mode = LicenseMode.Trial, HardwareId = GetHardwareId() };
            // Recomputed from FirstRunDate so the trial lasts exactly TrialDays from the first
            // run.
            data.ExpiryDate = data.FirstRunDate.AddDays(data.TrialDays);
            SaveData(data);
            return data;
        }

        private static void SaveData(LicenseData data)
        {
            // CreateDirectory does nothing when the folder exists; the write then replaces the
            // whole file.
            Directory.CreateDirectory(Path.GetDirectoryName(LicensePath)!);
            File.WriteAllText(LicensePath, JsonSerializer.Serialize(data));
        }
    }
}
