/*
 * Tests the trial switch, the licence key's text form and decoding, and how Install and Check
 * treat a key whose signature does not verify. Keys are built byte by byte in the payload layout
 * LicenseKey walks and then formatted, so the tests can state each field and its expected
 * decoding; every licence file goes to a temporary folder, never the user's.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using Obrenix.Licensing;

using Xunit;

namespace Obrenix.McpManager.Tests;

/// <summary>The trial switch, the licence key's text form, and the refusal of keys the maker did not sign.</summary>
public class LicensingTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each one starts with its own empty folder.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    /// <summary>A well-formed key whose signature is wrong: the maker's private key is not here, so no test key passes.</summary>
    static string UnsignedKey(byte flags, ushort[] ids, ushort days, string machineId, string customer)
    {
        var name = Encoding.UTF8.GetBytes(customer);
        // Flags, id count, big-endian ids, big-endian day count, the ten machine bytes (16 letters
        // are 80 bits), the name's length byte, the name, then 64 filler bytes where the signature
        // goes.
        var payload = new[] { flags, (byte)ids.Length }
            .Concat(ids.SelectMany(id => new[] { (byte)(id >> 8), (byte)id }))
            .Concat([(byte)(days >> 8), (byte)days])
            .Concat(Base32.Decode(machineId.Replace("-", "")))
            .Append((byte)name.Length).Concat(name)
            .Concat(Enumerable.Repeat((byte)1, 64));
        return LicenseKey.Format(payload.ToArray());
    }

    static string Today(int daysAgo) => DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    [Fact]
    public void StartTrialStartsA14DayTrial()
    {
        // The lower-case code still finds the product, while the trial file is named with the
        // product's own code.
        Assert.Equal(0, TrialStarter.RunFromArgs(["--start-trial", "gitmcp"], out var output, _folder));
        Assert.Equal(Today(0), File.ReadAllText(Path.Combine(_folder, "GitMcp.trial")));
        Assert.StartsWith("Git MCP: ", output);
        Assert.Contains("14 day(s) left", output);
    }

    [Fact]
    public void StartTrialNeverMovesARecordedStartAndAnOldOneHasEnded()
    {
        var file = Path.Combine(_folder, "UnrealMcp.trial");
        // Twenty days ago is past the 14 days, so the trial has 14 - 20, floored at 0, days left.
        File.WriteAllText(file, Today(20));

        Assert.Equal(1, TrialStarter.RunFromArgs(["--start-trial", "UnrealMcp"], out _, _folder));
        Assert.Equal(Today(20), File.ReadAllText(file));
        var status = new ProductLicense(Products.UnrealMcp, _folder).Check();
        // The ended state depends on whether the PC running the tests is joined to a domain.
        var ended = MachineFingerprint.DomainJoined(out _) ? ProductLicenseState.NeedCommercial : ProductLicenseState.TrialExpired;
        Assert.Equal(ended, status.State);
        Assert.Equal(0, status.TrialDaysLeft);
    }

    [Fact]
    public void StartTrialRefusesAMissingOrUnknownCodeAndIgnoresOtherArguments()
    {
        Assert.Equal(1, TrialStarter.RunFromArgs(["--start-trial"], out var output, _folder));
        Assert.Contains("GitMcp, VsMcp, BlenderMcp, PCHardwareMcp, UnrealMcp, AsMcp", output);
        Assert.Equal(1, TrialStarter.RunFromArgs(["--start-trial", "Photoshop"], out output, _folder));
        Assert.Contains("Photoshop", output);
        // An unknown code returns before a ProductLicense exists, so no trial file is written.
        Assert.Empty(Directory.GetFiles(_folder));

        // Without --start-trial the switch is not this one's: the result is null and the output
        // stays empty.
        Assert.Null(TrialStarter.RunFromArgs(["--register-all"], out output, _folder));
        Assert.Equal("", output);
    }

    [Fact]
    public void MachineIdIsFourGroupsOfFourThatStayTheSame()
    {
        Assert.Matches("^[A-Z2-7]{4}-[A-Z2-7]{4}-[A-Z2-7]{4}-[A-Z2-7]{4}$", MachineFingerprint.MachineId());
        Assert.Equal(MachineFingerprint.MachineId(), MachineFingerprint.MachineId());
    }

    [Fact]
    public void CanonicalPullsTheKeyOutOfTheTextAroundIt()
    {
        var key = UnsignedKey(1, [101], 0, "AAAA-BBBB-CCCC-DDDD", "Ann");
        Assert.Matches("^OBRENIX1-([A-Z2-7]{5}-)+[A-Z2-7]{1,5}$", key);
        // The dashes are dropped and the full stop ends the scan, since it is neither a letter of
        // the alphabet nor a dash; Canonical regroups the letters into fives.
        Assert.Equal(key, LicenseKey.Canonical($"Thank you.\r\nYour key: OBRENIX1-{key[9..].Replace("-", "")}.\r\nRegards"));
    }

    [Fact]
    public void LookAlikeKeysThrowFormatException()
    {
        var key = UnsignedKey(1, [101], 0, "AAAA-BBBB-CCCC-DDDD", "Ann");
        Assert.Throws<FormatException>(() => LicenseKey.Canonical("OBRENIX1-"));
        Assert.Throws<FormatException>(() => LicenseKey.Canonical("no key here"));
        Assert.Throws<FormatException>(() => LicenseKey.Canonical("OBRENIX1-AEBAG-AAAAA"));
        // Five more letters add at least three bytes, so the payload no longer ends where the
        // signature does.
        Assert.Throws<FormatException>(() => LicenseKey.Decode(key + "AAAAA"));
        // The name's length byte says more than there is.
        var payloadWithLongName = UnsignedKey(1, [101], 0, "AAAA-BBBB-CCCC-DDDD", new string('x', 100));
        // The length byte says 100 name bytes, but cutting 30 characters leaves the payload short
        // of the layout it declares.
        Assert.Throws<FormatException>(() => LicenseKey.Decode(payloadWithLongName[..^30]));
    }

    [Fact]
    public void DecodeReadsTheFieldsOfAWellFormedKey()
    {
        // Flags 3 set both bits; 9862 days after 2000-01-01 is 2027-01-01.
        var key = LicenseKey.Decode(UnsignedKey(3, [101, 106], 9862, "AAAA-BBBB-CCCC-DDDD", "Zoë Example"));

        Assert.True(key.IsSpinOff);
        Assert.True(key.Commercial);
        Assert.True(key.Covers(Products.GitMcp));
        Assert.True(key.Covers(Products.AsMcp));
        Assert.False(key.Covers(Products.VsMcp));
        Assert.Equal(new DateTime(2027, 1, 1), key.Expires);
        Assert.Equal("AAAA-BBBB-CCCC-DDDD", key.MachineId);
        Assert.Equal("Zoë Example", key.Customer);

        var plain = LicenseKey.Decode(UnsignedKey(0, [101], 0, "AAAA-BBBB-CCCC-DDDD", "Ann"));
        Assert.False(plain.IsSpinOff);
        Assert.False(plain.Commercial);
        Assert.Null(plain.Expires);
    }

    [Fact]
    public void InstallRefusesAKeyThatIsNotGenuineAndStoresNothing()
    {
        // The key is for this PC and for VsMcp's id, so only its signature can refuse it.
        var key = UnsignedKey(3, [102], 0, MachineFingerprint.MachineId(), "Ann");
        var licence = new ProductLicense(Products.VsMcp, _folder);

        var result = licence.Install(key);

        Assert.False(result.Ok);
        Assert.Contains("not genuine", result.Message);
        Assert.Empty(Directory.GetFiles(_folder));
    }

    [Fact]
    public void CheckIgnoresAStoredKeyThatDoesNotCount()
    {
        File.WriteAllText(Path.Combine(_folder, "VsMcp.key"), UnsignedKey(3, [102], 0, MachineFingerprint.MachineId(), "Ann"));

        var status = new ProductLicense(Products.VsMcp, _folder).Check();

        // The ignored key leaves the trial, and with no trial file it has its full 14 days.
        Assert.Equal(ProductLicenseState.Trial, status.State);
        Assert.Null(status.Key);
        Assert.Equal(14, status.TrialDaysLeft);
        Assert.Contains("ignored: it is not genuine", status.Message);
        Assert.Equal($"https://products.example/Mcp/VsMcp/Buy?machine={MachineFingerprint.MachineId()}", status.BuyUrl);
    }
}
