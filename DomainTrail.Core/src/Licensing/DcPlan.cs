using System;
using SOLMEVIO.Tools;

namespace DomainTrail.Core.Licensing;

/// <summary>
/// Domain controller limits of plan licenses, signed into the license as the feature
/// maxDomainControllers. Other tiers are unlimited.
/// </summary>
public static class DcPlan
{
    public const string FeatureName = "maxDomainControllers";

    /// <summary>Covered DCs when a plan license's feature value is not a positive number.</summary>
    public const int DefaultLimit = 5;

    /// <summary>The limit for a tier and feature value. Null means unlimited.</summary>
    /// <remarks>An empty value or "unlimited" means unlimited; any other value that is not a positive number gives <see cref="DefaultLimit"/>.</remarks>
    public static int? LimitFor(AppLicenseTier tier, string? feature)
    {
        // Only plan licenses are capped; every other tier gets null, meaning unlimited.
        if (tier != AppLicenseTier.Plan) return null;
        if (string.IsNullOrWhiteSpace(feature)) return null;
        if (feature.Trim().Equals("unlimited", StringComparison.OrdinalIgnoreCase)) return null;
        // Example: "12" gives 12, while "0", "-3" or "abc" give DefaultLimit, 5.
        return int.TryParse(feature, out var n) && n > 0 ? n : DefaultLimit;
    }

    /// <summary>
    /// Reads the live tier and signed feature on every call; nothing is cached here.
    /// </summary>
    public static int? Current() => LimitFor(AppLicense.Core.Tier, LicenseManager.GetFeature(FeatureName));

    /// <summary>The message to show when the configured DCs are over the plan. Null when the list fits.</summary>
    public static string? Problem(int? limit, int dcs)
        => limit is { } max && dcs > max
           ? $"Your plan covers up to {max} domain controllers and {dcs} are listed. Remove some, or upgrade at {AppLicense.PurchaseUrl}."
           : null;
}
