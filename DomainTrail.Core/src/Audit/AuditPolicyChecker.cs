using DomainTrail.Core.Collector;
using DomainTrail.Core.Config;

namespace DomainTrail.Core.Audit;

/// <summary>
/// Checks that the advanced audit policy subcategories the collector relies on are switched
/// on for the domain controllers. The Group Policy steps to fix each one are included.
///
/// Without these subcategories nothing writes the events the collector reads: user deleted
/// (4726), group changed (4728), directory object changed (5136), account locked (4625).
/// Each subcategory is its own finding. "No Auditing" means off.
/// </summary>
public static class AuditPolicyChecker
{
    /// <summary>What one subcategory needs and what losing it costs.</summary>
    public sealed record Need(string Subcategory, string Guid, string Category, bool NeedSuccess, bool NeedFailure,
                               string Why, bool OnlyWithLogons);

    /// <summary>
    /// The subcategories DomainTrail relies on, by the GUIDs the audit policy database uses in
    /// every environment (Microsoft's own GUID values for these subcategories). GUID on purpose,
    /// because the subcategory names are localised.
    /// </summary>
    public static readonly IReadOnlyList<Need> Needs =
    [
        // Success. Creation, deletion, password change, password reset,
        // lockout and unlock are all in here (4720, 4722, 4723, 4724, 4726, 4738, 4740, 4767).
        new("User Account Management",    "0CCE9235-69AE-11D9-BED3-505054503030", "Account Management",
            true, false,
            "user created, enabled, disabled, deleted, changed, password changes and resets, lockouts and unlocks " +
            "(4720-4726, 4738, 4740, 4767)", false),

        // Success, every group including Domain Admins.
        new("Security Group Management",  "0CCE9237-69AE-11D9-BED3-505054503030", "Account Management",
            true, false,
            "groups created and deleted and every membership change, including Domain Admins " +
            "(4727-4734, 4754-4758)", false),

        new("Computer Account Management", "0CCE9236-69AE-11D9-BED3-505054503030", "Account Management",
            true, false,
            "computer accounts created and deleted (4741, 4743)", false),

        // Success. Without this, changes to organizational units and Group Policy links write nothing.
        new("Directory Service Changes",  "0CCE923C-69AE-11D9-BED3-505054503030", "DS Access",
            true, false,
            "changes to directory objects, organizational units and Group Policy links " +
            "(5136-5141). Needs auditing entries on the objects too: they exist on the " +
            "domain by default", false),

        // Failure only: the failed logons refused because the account was locked.
        new("Account Lockout",            "0CCE9217-69AE-11D9-BED3-505054503030", "Logon/Logoff",
            false, true,
            "the failed logons that were refused because the account was locked (4625)", false),

        // Optional collector data. Only matters when IncludeLogons is on.
        new("Logon",                      "0CCE9215-69AE-11D9-BED3-505054503030", "Logon/Logoff",
            true, true,
            "logons and failed logons (4624, 4625, 4634). Only needed when logon collection is switched on", true),
        new("Special Logon",              "0CCE921B-69AE-11D9-BED3-505054503030", "Logon/Logoff",
            true, false,
            "logons with administrator-level privileges (4672). Only needed when logon collection is switched on", true),
    ];

    /// <summary>
    /// The Group Policy steps, written for the fix window: in Group Policy Management,
    /// edit the policy that applies to the OU the Domain Controllers sit in, normally
    /// "Default Domain Controllers Policy". The subcategory path of each one is the
    /// Microsoft name under Advanced Audit Policy Configuration.
    /// </summary>
    public static string FixText(Need n)
    {
        // Flags map to three texts. Account Lockout (failure only) gives "Failure", "'Failure'"
        // and " /failure:enable"; Logon (both) gives "Success and Failure" and " /success:enable
        // /failure:enable".
        var both = n.NeedSuccess && n.NeedFailure;
        var what = both ? "Success and Failure" : n.NeedFailure ? "Failure" : "Success";
        var ticks = both ? "both 'Success' and 'Failure'" : n.NeedFailure ? "'Failure'" : "'Success'";
        var manual = (n.NeedSuccess ? " /success:enable" : "") + (n.NeedFailure ? " /failure:enable" : "");

        return $"In Group Policy Management, edit the policy that applies to the Domain Controllers OU " +
               $"(normally \"Default Domain Controllers Policy\"): Computer Configuration > Policies > " +
               $"Windows Settings > Security Settings > Advanced Audit Policy Configuration > " +
               $"Audit Policies > {n.Category} > {n.Subcategory}. Tick 'Configure the following audit events' " +
               $"and {ticks}. Then run gpupdate /force on the domain controller and check it with: " +
               $"auditpol /get /subcategory:\"{n.Subcategory}\" (it must show {what}). " +
               $"Quick local alternative on the DC itself (a GPO overrides it later): " +
               $"auditpol /set /subcategory:\"{n.Subcategory}\"{manual}. " +
               OverrideNote;
    }

    /// <summary>Enough to add to an <see cref="DcAudit"/> detail text in one place.</summary>
    public const string OverrideNote = "Also check Computer Configuration > Policies > Windows Settings > " +
        "Security Settings > Local Policies > Security Options > \"Audit: Force audit policy subcategory " +
        "settings (Windows Vista or later) to override audit policy category settings\" = Enabled; otherwise " +
        "the old basic audit policy can override these subcategories.";

    /// <summary>
    /// Turn one domain controller's parsed read into findings. Pure: no PowerShell, no
    /// session, so it is testable with a sample of saved output.
    ///
    /// A subcategory missing from the read is <see cref="AuditStatus.Unknown"/>; the current
    /// text says whether the read was authoritative (see <see cref="AuditPolicyRead.Authoritative"/>).
    /// </summary>
    public static DcAudit Check(DcConfig dc, AuditPolicyRead read, bool logonsCollected, LogInfo? log = null,
                                DateTime? nowUtc = null)
    {
        // Source, Limits and Error are copied even when the read failed, so a DC that could not be
        // read still shows as a row with its reason.
        var result = new DcAudit
        {
            Dc = dc.Name,
            Source = read.Source,
            Limits = read.Limits,
            Error = read.Error,
        };

        // One finding per entry in Needs, in Needs order, whether or not the read worked. The log
        // line, if any, comes after these.
        foreach (var need in Needs)
        {
            var finding = new AuditFinding
            {
                Subcategory = need.Subcategory,
                Needed = NeededText(need),
                Why = need.Why,
            };

            // Error is checked before Settings, so anything left in Settings by a failed read is
            // never reported.
            if (read.Error.Length > 0)
            {
                // When the query wholly failed there are no answers to report, neither ok nor not.
                finding.Status = need.OnlyWithLogons && !logonsCollected ? AuditStatus.NotNeeded : AuditStatus.Unknown;
                finding.Current = "could not be read";
            }
            else if (read.Settings.TryGetValue(need.Guid, out var setting))
            {
                // The four texts match the inclusion settings the parser accepts. Neither flag
                // reads as "No Auditing".
                finding.Current = !setting.Success && !setting.Failure ? "No Auditing"
                    : setting.Success && setting.Failure ? "Success and Failure"
                    : setting.Success ? "Success" : "Failure";

                // Extra flags never hurt. Account Lockout with "Success and Failure" is ok. Logon
                // with only "Success" is not, because it needs both.
                var ok = (!need.NeedSuccess || setting.Success) && (!need.NeedFailure || setting.Failure);
                // NotNeeded wins over the ok result. Current is still filled, so the report shows
                // the real state of a logon subcategory that is switched off.
                if (need.OnlyWithLogons && !logonsCollected)
                {
                    // Collection of this is switched off, so its state does not matter.
                    finding.Status = AuditStatus.NotNeeded;
                }
                else
                {
                    finding.Status = ok ? AuditStatus.Ok : AuditStatus.NotAuditing;
                }
            }
            else
            {
                // An authoritative read that lacks the GUID means auditpol did not list it.
                // Otherwise the source simply did not define it. Either way the state is Unknown.
                finding.Current = read.Authoritative ? "not reported by auditpol" : "not defined in this policy";
                finding.Status = need.OnlyWithLogons && !logonsCollected
                    ? AuditStatus.NotNeeded
                    : AuditStatus.Unknown;
            }

            // Unknown gets the fix too, since the subcategory may well be off. Ok and NotNeeded
            // keep an empty Fix.
            if (finding.Status is AuditStatus.NotAuditing or AuditStatus.Unknown)
            {
                finding.Fix = FixText(need);
            }

            result.Findings.Add(finding);
        }

        // A small Security log wraps quickly on a busy DC and old changes are overwritten
        // before anyone looks. Worth a line: it says nothing about the policy being wrong.
        if (log != null && log.Available && log.OldestEventUtc.HasValue)
        {
            // Age of the oldest event. If it is 36 hours old, days is 1.5 and the text reads
            // "holds about 1.5 days". A null nowUtc falls back to the clock, so tests pass a fixed
            // time.
            var days = ((nowUtc ?? DateTime.UtcNow) - log.OldestEventUtc.Value).TotalDays;
            // Strictly under 3 days. A log holding exactly 3 days counts as Ok.
            var small = days < 3;
            result.Findings.Add(new AuditFinding
            {
                Subcategory = "Security log size",
                Needed = "history for at least a few days",
                Current = $"holds about {days:0.#} days",
                Status = small ? AuditStatus.SmallLog : AuditStatus.Ok,
                Why = "a small Security log wraps within days and old changes are overwritten before they are collected",
                Fix = small
                    ? "Make the Security log larger: Group Policy > Computer Configuration > Policies > Windows Settings > " +
                      "Security Settings > Event Log > \"Maximum security log size\" (1 GB or more on a domain controller), " +
                      "or on the DC: wevtutil sl Security /ms:1073741824"
                    : "",
            });
        }

        return result;
    }

    /// <summary>
    /// Same mapping as the "what" text in FixText. Keep the two in step.
    /// </summary>
    static string NeededText(Need n)
        => n.NeedSuccess && n.NeedFailure ? "Success and Failure" : n.NeedFailure ? "Failure" : "Success";

    /// <summary>
    /// Assemble the checks from the wired seams: one policy read and one log read per
    /// domain controller in config, in config order, never throwing (one DC that cannot
    /// be read becomes a row, the rest are still checked).
    /// </summary>
    public static AuditCheckResult CheckAll(AppSettings settings, IAuditPolicySource source,
                                            Func<DcConfig, LogInfo>? logInfo, DateTime nowUtc)
    {
        var result = new AuditCheckResult { CheckedUtc = nowUtc };
        // A DC with a blank name gets no row at all.
        foreach (var dc in settings.Dcs.Where(d => !string.IsNullOrWhiteSpace(d.Name)))
        {
            AuditPolicyRead read;
            try
            {
                // DomainOf can return an empty string for a bare DC name, and that string is
                // passed on as is.
                read = source.Read(dc, DomainOf(dc, settings));
            }
            catch (Exception ex)
            {
                // A thrown read becomes a non-authoritative read with no settings and the error
                // text. Check then marks every needed subcategory Unknown.
                read = new AuditPolicyRead("", "", false,
                    new Dictionary<string, AuditSetting>(), CollectionEngine.ErrorText(ex));
            }

            LogInfo? log = null;
            // A null logInfo, or one that throws, leaves log null and adds no log line.
            try { log = logInfo?.Invoke(dc); }
            catch (Exception) { /* a log that cannot be read draws no line, the rest still runs */ }

            // IncludeLogons decides whether Logon and Special Logon count.
            result.Dcs.Add(Check(dc, read, settings.IncludeLogons, log, nowUtc));
        }
        return result;
    }

    /// <summary>
    /// The configured domain, or the part of the DC name after its first dot
    /// (DC2.domain.example) when none is configured.
    /// </summary>
    public static string DomainOf(DcConfig dc, AppSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.Domain))
        {
            // A configured domain always wins over the DC name.
            return settings.Domain.Trim();
        }
        // A name with no dot, or with a leading dot, gives an empty domain. "DC2.domain.example"
        // gives "domain.example".
        var separator = dc.Name.IndexOf('.');
        return separator > 0 ? dc.Name[(separator + 1)..] : "";
    }
}
