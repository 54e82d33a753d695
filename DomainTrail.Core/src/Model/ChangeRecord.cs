using System.Text.Json.Serialization;

namespace DomainTrail.Core.Model;

/// <summary>
/// One change or logon read from a domain controller's Security log.
/// </summary>
public sealed class ChangeRecord
{
    /// <summary>The DC's Security-log RecordId. Unique per DC; <see cref="Key"/> adds the DC and the time.</summary>
    public long RecordId { get; set; }

    /// <summary>
    /// De-duplication key: the DC, the RecordId and the creation time together.
    /// </summary>
    [JsonIgnore]
    public string Key => $"{Dc}|{RecordId}|{TimeUtc.Ticks}";

    public int EventId { get; set; }

    /// <summary>Who did it, as DOMAIN\name. Empty for logon events, where the actor is the target itself.</summary>
    public string Actor { get; set; } = "";

    /// <summary>
    /// An account, group, DN, member name or SID, depending on Kind. It is empty for a cleared
    /// audit log.
    /// </summary>
    public string Target { get; set; } = "";

    /// <summary>The computer the event was logged on, as reported by the log.</summary>
    public string Dc { get; set; } = "";

    /// <summary>
    /// Its Ticks go into Key, so a change in time precision changes every key.
    /// </summary>
    public DateTime TimeUtc { get; set; }

    /// <summary>
    /// Written to JSON by name, so renaming a ChangeKind member changes the serialized value.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ChangeKind Kind { get; set; }

    /// <summary>The group for membership events, where the member is <see cref="Target"/>.</summary>
    public string Group { get; set; } = "";

    /// <summary>Extra kind-specific text, such as the changed fields or the group scope.</summary>
    public string Detail { get; set; } = "";

    /// <summary>
    /// Written to JSON by name, so renaming a Severity member changes the serialized value.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Severity Severity { get; set; }

    /// <summary>The target object's DN, where the event carries one (5136, 5137, 5139, 5141, and the member of a membership change).</summary>
    public string Dn { get; set; } = "";

    /// <summary>Group, or directory object, name matched one of the configured privileged groups.</summary>
    public bool Privileged { get; set; }

    /// <summary>Sentence used in a ticket subject and in the history table.</summary>
    [JsonIgnore]
    public string Summary => ChangeText.Describe(this);
}

/// <summary>Sentence and category the rest of the tool renders a change as. Pure, so tests can pin the wording without the Event Log.</summary>
public static class ChangeText
{
    public static string Describe(ChangeRecord r)
    {
        // "Someone" stands in for an empty Actor. Logon kinds never use it.
        var who = r.Actor.Length > 0 ? r.Actor : "Someone";
        // Only some kinds append Detail. For example, Target "ann" with Detail "from CORP" gives
        // "ann was locked out (from CORP)".
        var via = r.Detail.Length > 0 ? " (" + r.Detail + ")" : "";

        // A kind without a sentence falls back to its enum name.
        return r.Kind switch
        {
            ChangeKind.UserCreated => $"{who} created user {r.Target}",
            ChangeKind.UserEnabled => $"{who} enabled user {r.Target}",
            ChangeKind.UserDisabled => $"{who} disabled user {r.Target}",
            ChangeKind.UserDeleted => $"{who} deleted user {r.Target}",
            ChangeKind.UserChanged => $"{who} changed user {r.Target}",
            ChangeKind.PasswordChanged => $"{who} changed the password of {r.Target}",
            ChangeKind.PasswordReset => $"{who} reset the password of {r.Target}",
            ChangeKind.UserLockedOut => $"{r.Target} was locked out" + via,
            ChangeKind.UserUnlocked => $"{who} unlocked {r.Target}",
            ChangeKind.GroupCreated => $"{who} created group {r.Target}",
            ChangeKind.GroupDeleted => $"{who} deleted group {r.Target}",
            ChangeKind.GroupMemberAdded => $"{who} added {r.Target} to {r.Group}",
            ChangeKind.GroupMemberRemoved => $"{who} removed {r.Target} from {r.Group}",
            ChangeKind.ComputerCreated => $"{who} created computer {r.Target}",
            ChangeKind.ComputerDeleted => $"{who} deleted computer {r.Target}",
            ChangeKind.DirectoryObjectChanged => $"{who} changed {r.Target}" + via,
            ChangeKind.DirectoryObjectCreated => $"{who} created {r.Target}",
            ChangeKind.DirectoryObjectMoved => $"{who} moved {r.Target}" + via,
            ChangeKind.DirectoryObjectDeleted => $"{who} deleted {r.Target}",
            ChangeKind.GpoLinkChanged => $"{who} changed the Group Policy links of {r.Target}",
            ChangeKind.LogonSuccess => $"{r.Target} logged on" + via,
            ChangeKind.LogonFailed => "Failed logon for " + r.Target + via,
            ChangeKind.Logoff => r.Target + " logged off",
            ChangeKind.SpecialPrivileges => r.Target + " logged on with special (administrator-level) privileges",
            ChangeKind.AuditLogCleared => $"{who} cleared the Security audit log",
            _ => r.Kind.ToString(),
        };
    }

    /// <summary>
    /// Bucket for the history filter dropdown. Grouped by the object ("what it was
    /// done to") rather than by the individual EventId: every group, logon, or
    /// directory change is one filter pick instead of four or five.
    /// </summary>
    public static string Category(ChangeKind k) => k switch
    {
        ChangeKind.UserCreated or ChangeKind.UserEnabled or ChangeKind.UserDisabled
            or ChangeKind.UserDeleted or ChangeKind.UserChanged or ChangeKind.UserUnlocked => "Users",
        ChangeKind.PasswordChanged or ChangeKind.PasswordReset => "Passwords",
        ChangeKind.UserLockedOut => "Lockouts",
        ChangeKind.GroupCreated or ChangeKind.GroupDeleted => "Groups",
        ChangeKind.GroupMemberAdded or ChangeKind.GroupMemberRemoved => "Group membership",
        ChangeKind.ComputerCreated or ChangeKind.ComputerDeleted => "Computers",
        ChangeKind.GpoLinkChanged => "Group Policy links",
        ChangeKind.DirectoryObjectChanged or ChangeKind.DirectoryObjectCreated
            or ChangeKind.DirectoryObjectMoved or ChangeKind.DirectoryObjectDeleted => "Directory objects",
        ChangeKind.LogonSuccess or ChangeKind.LogonFailed or ChangeKind.Logoff or ChangeKind.SpecialPrivileges => "Logons",
        ChangeKind.AuditLogCleared => "Audit log",
        _ => "Other",
    };

    /// <summary>
    /// Depends on the exact "Logons" label in Category; renaming the label changes this result.
    /// </summary>
    public static bool IsLogon(ChangeKind k) => Category(k) == "Logons";
}
