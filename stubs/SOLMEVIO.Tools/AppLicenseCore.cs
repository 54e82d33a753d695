// Stand-in for the maker's SOLMEVIO.Tools licensing core, which no registry serves. It only
// carries what DomainTrail's AppLicense and DcPlan call, and it never grants a license: no key is
// made here, and no file, setting, date or start turns the paid edition on. Trial and activation
// check the address, then ask the licensing server, whose stand-in below always refuses.
using System.Net.Mail;

namespace SOLMEVIO.Tools;

/// <summary>What a product hands the licensing core.</summary>
public sealed class AppLicenseOptions
{
    public string ProductKey { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PurchaseUrl { get; set; } = "";
    public string PrivacyUrl { get; set; } = "";
    public string SupportUrl { get; set; } = "";
    public int TrialDays { get; set; }
    public IReadOnlyDictionary<string, string> PinnedKeys { get; set; } = new Dictionary<string, string>();
    public Func<string> LicenseFilePath { get; set; } = () => "";
}

/// <summary>The kind of license in force. default(AppLicenseTier) is Free.</summary>
public enum AppLicenseTier
{
    Free,
    Plan,
}

/// <summary>Where the license stands. default(LicenseStatus) is Unlicensed.</summary>
public enum LicenseStatus
{
    Unlicensed,
}

/// <summary>Signed features of the license in force.</summary>
public static class LicenseManager
{
    /// <summary>Null: no license is in force, so no feature is signed.</summary>
    public static string? GetFeature(string name) => null;
}

/// <summary>One product's license state. In this stand-in the free edition is always in force.</summary>
public sealed class AppLicenseCore
{
    private readonly AppLicenseOptions _options;

    public AppLicenseCore(AppLicenseOptions options) => _options = options;

    /// <summary>Raised when the license in force changes; it never does here.</summary>
    public event EventHandler? LicenseChanged
    {
        add { }
        remove { }
    }

    public bool IsAllowedToRun => false;
    public LicenseStatus Status => LicenseStatus.Unlicensed;
    public AppLicenseTier Tier => AppLicenseTier.Free;

    public void Initialize() { }

    public Task RevalidateIfDueAsync() => Task.CompletedTask;

    public Task<(bool Ok, string Message)> StartTrialAsync(string email, Action<string>? progress = null)
        => Ask("trial", email, progress);

    public Task<(bool Ok, string Message)> ActivateAsync(string licenseKey, string email, Action<string>? progress = null)
        => Ask("activation", email, progress);

    /// <summary>No license file is accepted: there is no key to check one against.</summary>
    public Task<(bool Ok, string Message)> ImportLicenseFileAsync(string path)
        => Task.FromResult((false, $"The license file {path} was not accepted: it could not be verified."));

    /// <summary>A well-formed single address such as "ann@corp.example".</summary>
    public static bool IsValidEmail(string email)
    {
        var e = (email ?? "").Trim();
        if (e.Length == 0 || e.Contains(' ')) return false;
        try
        {
            var address = new MailAddress(e);
            var at = address.Address.LastIndexOf('@');
            return address.Address == e && at > 0 && address.Host.Contains('.') && !address.Host.EndsWith('.');
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public string StatusText()
        => $"{_options.DisplayName}: the free edition is in force (no license or trial is active).";

    public string? ExpiryWarning() => null;

    private Task<(bool Ok, string Message)> Ask(string what, string email, Action<string>? progress)
    {
        if (!IsValidEmail(email))
            return Task.FromResult((false, $"\"{email}\" is not a valid email address."));
        progress?.Invoke("Contacting the licensing server...");
        return Task.FromResult((false, LicensingServer.Refuse(what)));
    }

    /// <summary>Stand-in for the maker's licensing server: it always refuses.</summary>
    private static class LicensingServer
    {
        public static string Refuse(string what)
            => $"The licensing server refused the {what}: it is not available to this build. Nothing was changed.";
    }
}
