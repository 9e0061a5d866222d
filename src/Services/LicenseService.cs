using System;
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
        /// Valid only for the Trial and Lifetime kinds; every other LicenseType counts as invalid,
        /// whatever DaysRemaining or ExpirationDate hold.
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
        /// Defaults use local time when the record is created.
        /// </summary>
        public DateTime FirstRunDate { get; set; } = DateTime.Now;
        public DateTime LastRunDate { get; set; } = DateTime.Now;
        /// <summary>
        /// Highest date seen so far, so a clock set back behind it can be told from a real run
        /// date.
        /// </summary>
        public DateTime MaxRecordedDate { get; set; } = DateTime.Now; // For Rollback Logic
        /// <summary>
        /// Starts 15 days from creation, matching the TrialDays default.
        /// </summary>
        public DateTime ExpiryDate { get; set; } = DateTime.Now.AddDays(15);
        public int TrialDays { get; set; } = 15;
        public string ActivationKey { get; set; } = string.Empty;
        public bool IsClockTampered { get; set; }
        public DateTime? TamperDetectedDate { get; set; }
    }
}
