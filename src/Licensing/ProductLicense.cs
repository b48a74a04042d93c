using System;
using System.Globalization;
using System.IO;

namespace Obrenix.Licensing;

/// <summary>Where a product's licence stands.</summary>
public enum ProductLicenseState
{
    Valid,
    Trial,
    TrialExpired,
    NeedCommercial,
    KeyExpired,
}

/// <summary>What <see cref="ProductLicense.Check"/> found, with what the window shows of it.</summary>
/// <param name="KeyDaysLeft">Days to the key's end date, negative within the grace after it; <c>null</c> without a key or an end date.</param>
/// <param name="Message">One line saying why, for the licence column's tooltip.</param>
public sealed record ProductLicenseStatus(ProductLicenseState State, DecodedKey? Key, int? KeyDaysLeft, int TrialDaysLeft, string Message, string BuyUrl);

/// <summary>Whether a key was installed, and what to tell the user.</summary>
public sealed record InstallResult(bool Ok, string Message);

/// <summary>One product's licence on this PC: its installed key and its trial, kept as files in the licence folder.</summary>
public sealed class ProductLicense(Product product, string? folder = null)
{
    /// <summary>How long a trial lasts, and how long a key still counts after its end date.</summary>
    const int Days = 14;

    readonly string _folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBRENIX", "Licences");

    string KeyFile => Path.Combine(_folder, product.Code + ".key");

    /// <summary>The file holding the day the trial started, as yyyy-MM-dd.</summary>
    internal string TrialFile => Path.Combine(_folder, product.Code + ".trial");

    /// <summary>The licence as it stands today: a key that counts, else the trial.</summary>
    public ProductLicenseStatus Check()
    {
        var machine = MachineFingerprint.MachineId();
        var buyUrl = $"https://products.example/Mcp/{product.Code}/Buy?machine={machine}";
        var joined = MachineFingerprint.DomainJoined(out var domain);
        var ignored = "";
        if (File.Exists(KeyFile))
        {
            try
            {
                var key = LicenseKey.Decode(File.ReadAllText(KeyFile));
                if (Refusal(key, machine) is not { } why)
                {
                    var (state, daysLeft, message) = Evaluate(key, joined, domain);
                    return new(state, key, daysLeft, 0, message, buyUrl);
                }
                ignored = $" The installed key is ignored: {why}";
            }
            catch (FormatException ex)
            {
                ignored = $" The installed key is ignored: it is not a licence key ({ex.Message}).";
            }
        }

        var trialLeft = Days;
        if (File.Exists(TrialFile))
        {
            var start = DateTime.ParseExact(File.ReadAllText(TrialFile).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            trialLeft = Math.Max(0, Days - (DateTime.Today - start).Days);
        }
        return trialLeft > 0 ? new(ProductLicenseState.Trial, null, null, trialLeft, $"Free trial: {trialLeft} day(s) left.{ignored}", buyUrl)
            : joined ? new(ProductLicenseState.NeedCommercial, null, null, 0, $"The trial has ended, and this PC is joined to {domain}: it needs a commercial licence.{ignored}", buyUrl)
            : new(ProductLicenseState.TrialExpired, null, null, 0, $"The trial has ended: it needs a licence.{ignored}", buyUrl);
    }

    /// <summary>Checks a key and stores it when it makes the product licensed; a key that would not is refused and nothing is stored.</summary>
    public InstallResult Install(string key)
    {
        DecodedKey decoded;
        try
        {
            decoded = LicenseKey.Decode(key);
        }
        catch (FormatException ex)
        {
            return new(false, $"Not a licence key: {ex.Message}");
        }
        if (Refusal(decoded, MachineFingerprint.MachineId()) is { } why)
        {
            return new(false, $"The key was not installed: {why}");
        }
        var (state, _, message) = Evaluate(decoded, MachineFingerprint.DomainJoined(out var domain), domain);
        if (state != ProductLicenseState.Valid)
        {
            return new(false, $"The key was not installed. {message}");
        }
        Directory.CreateDirectory(_folder);
        File.WriteAllText(KeyFile, LicenseKey.Canonical(key));
        return new(true, $"The {product.Name} is now licensed to {decoded.Customer}.");
    }

    /// <summary>Why a key does not count for this product on this PC, or <c>null</c> when it does.</summary>
    string? Refusal(DecodedKey key, string machine)
    {
        return !LicenseKey.IsGenuine(key) ? "it is not genuine."
            : !key.Covers(product) ? $"it is not for the {product.Name}."
            : key.MachineId != machine ? $"it is for another PC (Machine ID {key.MachineId})."
            : null;
    }

    /// <summary>What a key that counts gives: a personal key does not cover a domain PC, and an end date has 14 days' grace.</summary>
    (ProductLicenseState, int?, string) Evaluate(DecodedKey key, bool joined, string domain)
    {
        int? daysLeft = key.Expires is { } end ? (end - DateTime.Today).Days : null;
        if (joined && !key.Commercial)
        {
            return (ProductLicenseState.NeedCommercial, daysLeft, $"This PC is joined to {domain}, and the key is a personal licence: it needs a commercial one.");
        }
        if (daysLeft < -Days)
        {
            return (ProductLicenseState.KeyExpired, daysLeft, $"The licence ended on {key.Expires:yyyy-MM-dd}: renew it.");
        }
        return (ProductLicenseState.Valid, daysLeft, $"Licensed to {key.Customer}" + (key.Expires is { } until ? $" through {until:yyyy-MM-dd}." : "."));
    }
}
