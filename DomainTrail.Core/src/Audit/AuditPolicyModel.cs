using System.Text.Json.Serialization;

namespace DomainTrail.Core.Audit;

/// <summary>What one written inclusion setting turns on.</summary>
public readonly record struct AuditSetting(bool Success, bool Failure);

/// <summary>
/// One domain controller's audit policy as read: where it came from, how far it can be
/// trusted, the settings keyed by subcategory GUID, and why the read failed if it did.
/// </summary>
public sealed record AuditPolicyRead(string Source, string Limits, bool Authoritative,
                                     Dictionary<string, AuditSetting> Settings, string Error = "");

/// <summary>
/// One row in the audit policy check: one subcategory on one domain controller, what is
/// needed, what is there and the fix when the two do not agree.
/// </summary>
public sealed class AuditFinding
{
    /// <summary>Microsoft subcategory name, for example "User Account Management".</summary>
    public string Subcategory { get; set; } = "";

    /// <summary>What needs to be on, for example "Success and Failure".</summary>
    public string Needed { get; set; } = "";

    /// <summary>What was read, for example "No Auditing", "Success", "not reported by auditpol".</summary>
    public string Current { get; set; } = "";

    /// <summary>
    /// Written as the enum name, not a number, so renaming a member of AuditStatus changes the
    /// JSON.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AuditStatus Status { get; set; }

    /// <summary>Why this matters to the tool in one line: what is lost when it is off.</summary>
    public string Why { get; set; } = "";

    /// <summary>The Group Policy steps for the fix window. Empty when there is nothing to do.</summary>
    public string Fix { get; set; } = "";
}

/// <summary>One domain controller's audit policy check, as one report entry.</summary>
public sealed class DcAudit
{
    /// <summary>
    /// The DC name as configured.
    /// </summary>
    public string Dc { get; set; } = "";

    /// <summary>Where the read came from.</summary>
    public string Source { get; set; } = "";

    /// <summary>Why this result may miss things.</summary>
    public string Limits { get; set; } = "";

    /// <summary>Why the read could not be done. Empty when it could.</summary>
    public string Error { get; set; } = "";

    /// <summary>
    /// Findings follow Needs order, with the optional Security log line last.
    /// </summary>
    public List<AuditFinding> Findings { get; set; } = new();

    /// <summary>
    /// Computed and left out of the JSON. SmallLog and NotNeeded do not count as problems. A read
    /// error counts on its own.
    /// </summary>
    [JsonIgnore]
    public bool HasProblem => Findings.Any(f => f.Status is AuditStatus.NotAuditing or AuditStatus.Unknown)
                              || Error.Length > 0;
}

/// <summary>The whole check across the configured domain controllers.</summary>
public sealed class AuditCheckResult
{
    /// <summary>
    /// The same instant that is passed to every Check, so log ages are measured from it.
    /// </summary>
    public DateTime CheckedUtc { get; set; }
    public List<DcAudit> Dcs { get; set; } = new();
}
