/*
 * Serializable settings models for domain controllers, SMTP mail and alert rules. Secrets are not
 * stored as properties here; they are referenced by CredentialStore key names.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using DomainTrail.Core.Model;

namespace DomainTrail.Core.Config;

public sealed class DcConfig
{
    /// <summary>
    /// Each new instance gets 32 hex digits without hyphens. Deserialization replaces this with the
    /// saved value, which keeps CredentialKey stable across restarts.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";                 // DC host name
    public string User { get; set; } = "";                // optional DOMAIN\user or UPN for remote log reads
    public bool UseOtherAccount { get; set; }
    /// <summary>
    /// Not serialized and recomputed from Id, so changing Id orphans the stored secret.
    /// </summary>
    [JsonIgnore] public string CredentialKey => "dc:" + Id;
    [JsonIgnore] public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "(unnamed)" : Name;
}

public sealed class SmtpSettings
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 587;
    public bool UseSsl { get; set; } = true;
    public string User { get; set; } = "";
    public string From { get; set; } = "";
    public List<string> To { get; set; } = new();
    /// <summary>
    /// Port and User are not checked; the settings count as complete with a host, a sender and at
    /// least one recipient.
    /// </summary>
    [JsonIgnore] public bool IsComplete => Host.Length > 0 && From.Length > 0 && To.Count > 0;
}

public sealed class AlertSettings
{
    public bool Tray { get; set; } = true;
    public bool Teams { get; set; }
    public bool Slack { get; set; }
    public bool Email { get; set; }

    public SmtpSettings Smtp { get; set; } = new();
    /// <summary>
    /// Key names in the same prefixed style as DcConfig.CredentialKey.
    /// </summary>
    public const string TeamsKey = "webhook:teams";
    public const string SlackKey = "webhook:slack";
    public const string SmtpPasswordKey = "smtp:password";

    /// <summary>
    /// Written to JSON as the enum member name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Severity MinSeverity { get; set; } = Severity.High;

    // rules, on by default
    public bool RulePrivilegedGroupChange { get; set; } = true;
    public bool RuleUserCreatedInPrivilegedOu { get; set; } = true;
    public bool RuleLockoutBurst { get; set; } = true;
    /// <summary>
    /// Count and window in minutes for the lockout burst rule, both 10 by default.
    /// </summary>
    public int LockoutBurstCount { get; set; } = 10;
    public int LockoutBurstMinutes { get; set; } = 10;
    public bool RuleAuditLogCleared { get; set; } = true;
    public bool RuleAuditGap { get; set; } = true;
    /// <summary>OUs whose distinguished names mark privileged ownership (user creation there alarms).</summary>
    public List<string> PrivilegedOus { get; set; } = new();
}
