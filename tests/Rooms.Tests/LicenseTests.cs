/*
 * Checks LicenseService's trial, expiry, clock-tamper and activation rules against the
 * license.json file in the user's local application data folder. xUnit creates a new instance for
 * each test, so the constructor's delete makes every test start from a fresh trial. Tests set up
 * other states by reading and rewriting that JSON with System.Text.Json before asking for the
 * status again.
 */
using System.Text.Json;
using Rooms.Services;

namespace Rooms.Tests;

public class LicenseTests
{
    /// <summary>
    /// Tests rewrite this file directly, so their setups only take effect if it is the file
    /// LicenseService reads.
    /// </summary>
    private static readonly string LicensePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RoomsBookingManager", "license.json");

    public LicenseTests()
    {
        if (File.Exists(LicensePath)) File.Delete(LicensePath);
    }

    [Fact]
    public void FreshStateIsAValidFifteenDayTrial()
    {
        var status = LicenseService.GetLicenseStatus();

        Assert.Equal(LicenseType.Trial, status.Type);
        Assert.True(status.IsValid);
        Assert.Equal(15, status.TotalTrialDays);
        Assert.Equal(15, status.DaysRemaining);
        Assert.Equal(LicenseService.GetHardwareId(), status.HardwareId);
    }

    [Fact]
    public void PastExpiryDateOrForcedExpiryLocksAndANewDateReopens()
    {
        // A date before today turns the status to Expired with a message. Setting a date ten days
        // ahead reopens it as a trial with 10 days remaining.
        LicenseService.SetExpiryDate(DateTime.Today.AddDays(-1));
        var expired = LicenseService.GetLicenseStatus();
        Assert.Equal(LicenseType.Expired, expired.Type);
        Assert.False(expired.IsValid);
        Assert.Equal(DateTime.Today.AddDays(-1), expired.ExpirationDate);
        Assert.NotEmpty(expired.Message);

        LicenseService.SetExpiryDate(DateTime.Today.AddDays(10));
        Assert.Equal((LicenseType.Trial, 10), (LicenseService.GetLicenseStatus().Type, LicenseService.GetLicenseStatus().DaysRemaining));

        LicenseService.ForceExpire();
        Assert.Equal(LicenseType.Expired, LicenseService.GetLicenseStatus().Type);
    }

    [Fact]
    public void ClockBehindTheRecordedDateLocksUntilTheLockIsCleared()
    {
        // The first status call writes the licence file that the test then edits.
        LicenseService.GetLicenseStatus();
        var data = JsonSerializer.Deserialize<LicenseData>(File.ReadAllText(LicensePath))!;
        // Recording a date three days past the current clock makes the clock look set back, which
        // locks the licence until ClearClockTamperLock is called.
        data.MaxRecordedDate = DateTime.Now.AddDays(3);
        File.WriteAllText(LicensePath, JsonSerializer.Serialize(data));

        Assert.Equal(LicenseType.ClockTampered, LicenseService.GetLicenseStatus().Type);
        Assert.False(LicenseService.GetLicenseStatus().IsValid);

        LicenseService.ClearClockTamperLock();
        Assert.Equal(LicenseType.Trial, LicenseService.GetLicenseStatus().Type);
    }

    [Fact]
    public void MalformedKeysAndKeysOrLicenceFilesForAnotherMachineAreRefused()
    {
        var before = LicenseService.GetLicenseStatus();
        string otherMachine = "0000-1111-2222-3333";

        // A malformed key, a key with a bad date part, and lifetime and expiry keys generated for
        // another hardware id must all be refused with a message and must leave the status
        // unchanged.
        foreach (var key in new[] { "not-a-key", "EXP-2099XX01-ABCDE", LicenseService.GenerateLifetimeKey(otherMachine),
                     LicenseService.GenerateExpiryKey(otherMachine, DateTime.Today.AddYears(1)) })
        {
            var (success, message) = LicenseService.ActivateLicense(key);
            Assert.False(success);
            Assert.NotEmpty(message);
        }

        var after = LicenseService.GetLicenseStatus();
        Assert.Equal((before.Type, before.ExpirationDate), (after.Type, after.ExpirationDate));

        // A licence file copied from another computer still carries that computer's key.
        var copied = JsonSerializer.Deserialize<LicenseData>(File.ReadAllText(LicensePath))!;
        copied.Mode = LicenseMode.ExpiryKey;
        copied.ExpiryDate = DateTime.Today.AddYears(1);
        copied.ActivationKey = $"EXP-{copied.ExpiryDate:yyyyMMdd}-0A1B2-C3D4E-5F6A7-B8C9D";
        File.WriteAllText(LicensePath, JsonSerializer.Serialize(copied));
        // The key does not match this machine, so the status is Expired even though the stored
        // expiry date is a year away.
        Assert.Equal(LicenseType.Expired, LicenseService.GetLicenseStatus().Type);
    }
}
