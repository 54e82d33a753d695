/*
 * Fixes DomainTrail's product identity, trial length, pinned signing key and license file
 * location, and hands them to one shared AppLicenseCore. Status, activation, import and trial
 * calls are forwarded to that core. The core's LicenseChanged event is raised again here as a
 * parameterless static event.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SOLMEVIO.Tools;

namespace DomainTrail.Core.Licensing;

/// <summary>
/// DomainTrail licensing, a thin wrapper over the shared AppLicenseCore.
/// </summary>
public static class AppLicense
{
    public const string ProductKey = "DomainTrail";
    public const string PurchaseUrl = "https://www.vendor.example/products_services";
    public const int TrialDays = 7;
    public const string PrivacyUrl = "https://www.vendor.example/privacy";
    public const string SupportUrl = "https://support.vendor.example/d/vendor";

    /// <summary>
    /// Maps key ids to PEM public keys; id lookups ignore case.
    /// </summary>
    public static Dictionary<string, string> PinnedKeys { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        // License-signing P-256 public key (no private material)
        ["c42bb0f712f9fdce"] = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEybKlNTrv+2ec9zbkUJDi252lJ4lBfroKhUJ36ccd\n+nhAPOyOz2w+xJtkNGg/wTxNsQfm7d/S6xjFeXyCbxCoPg==\n-----END PUBLIC KEY-----"
    };

    /// <summary>
    /// Built once during static initialization, before the static constructor body runs and
    /// subscribes to its event.
    /// </summary>
    public static AppLicenseCore Core { get; } = new(new AppLicenseOptions
    {
        ProductKey = ProductKey,
        DisplayName = ProductKey,
        PurchaseUrl = PurchaseUrl,
        PrivacyUrl = PrivacyUrl,
        SupportUrl = SupportUrl,
        TrialDays = TrialDays,
        PinnedKeys = PinnedKeys,
        // Read the current file path at access time so tests can override the location.
        LicenseFilePath = () => LicenseFilePath
    });

    /// <summary>
    /// Subscribers get no arguments; the sender and event data of the core event are dropped.
    /// </summary>
    public static event Action? LicenseChanged;

    static AppLicense()
    {
        // The lambda reads LicenseChanged at each raise, so handlers added later are still
        // notified, and nothing is raised while there are no handlers.
        Core.LicenseChanged += (_, _) => LicenseChanged?.Invoke();
    }

    /// <summary>
    /// When set, overrides the license file path. Used by tests to avoid touching
    /// the real ProgramData\DomainTrail\License\license.dat.
    /// </summary>
    public static string? LicenseFilePathOverride { get; set; }

    /// <summary>
    /// A null, empty or whitespace override falls back to Paths.LicenseFile, which itself honors
    /// DOMAINTRAIL_DATA. The core's lambda reads this on every access, so setting the override
    /// later still redirects the core.
    /// </summary>
    public static string LicenseFilePath
        => string.IsNullOrWhiteSpace(LicenseFilePathOverride) ? Config.Paths.LicenseFile : LicenseFilePathOverride;
    public static bool IsPaidEdition => Core.IsAllowedToRun;
    public static LicenseStatus Status => Core.Status;

    public static void Initialize() => Core.Initialize();
    public static Task RevalidateIfDueAsync() => Core.RevalidateIfDueAsync();
    public static Task<(bool Ok, string Message)> ActivateAsync(string licenseKey, string email, Action<string>? progress = null)
        => Core.ActivateAsync(licenseKey, email, progress);
    public static Task<(bool Ok, string Message)> ImportLicenseFileAsync(string path)
        => Core.ImportLicenseFileAsync(path);
    public static Task<(bool Ok, string Message)> StartTrialAsync(string email, Action<string>? progress = null)
        => Core.StartTrialAsync(email, progress);
    public static bool IsValidEmail(string email) => AppLicenseCore.IsValidEmail(email);
    public static string StatusText() => Core.StatusText();
    public static string? ExpiryWarning() => Core.ExpiryWarning();
}
