/*
 * Converts one rendered Windows Security-log event, given as XML text, into a ChangeRecord, or
 * into null when the event is dropped. Parse reads event id, record id, time and computer from the
 * System block, then ReadData flattens EventData and UserData into one case-insensitive name map.
 * A switch on the event id fills kind, severity, target, group and detail, often through the User,
 * Group and Membership helpers. ParserOptions decides whether logon events are kept and which
 * extra group names count as privileged. EventIdsToCollect gives the caller the id list to query,
 * and every id in it has a case in that switch.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using DomainTrail.Core.Model;

namespace DomainTrail.Core.Parsing;

/// <summary>
/// Turns one rendered Security-log XML event into a ChangeRecord. Pure; no
/// network and no file access, so tests never need the Windows event log.
/// </summary>
public static class EventXmlParser
{
    /// <summary>
    /// The 28 change ids. Each has a case in Parse; an id added here without a matching case
    /// reaches the default branch and always parses to null.
    /// </summary>
    public static readonly int[] ChangeEventIds =
    {
        4720, 4722, 4723, 4724, 4725, 4726, 4738, 4740, 4767,
        4727, 4731, 4754, 4728, 4729, 4732, 4733, 4756, 4757,
        4730, 4734, 4758, 4741, 4743, 5136, 5137, 5139, 5141, 1102,
    };

    /// <summary>
    /// Collecting these is not enough to keep them: Parse still returns null for all four unless
    /// options.IncludeLogons is true.
    /// </summary>
    public static readonly int[] LogonEventIds = { 4624, 4625, 4634, 4672 };

    /// <summary>
    /// The 4738 fields reported as the change. Fields that are empty or not set
    /// are left out.
    /// </summary>
    private static readonly string[] ChangedUserFields =
    {
        "SamAccountName", "DisplayName", "UserPrincipalName", "HomeDirectory", "ScriptPath",
        "ProfilePath", "UserWorkstations", "AccountExpires", "PrimaryGroupId",
        "UserAccountControl", "SidHistory", "LogonHours",
    };

    /// <summary>The event IDs to read from the Security log on each scan.</summary>
    public static IReadOnlyList<int> EventIdsToCollect(bool includeLogons)
    {
        // Without logons, the static ChangeEventIds array itself is returned.
        if (!includeLogons)
        {
            return ChangeEventIds;
        }

        // With logons, a new array of 32 ids is built, with the change ids first and the logon ids
        // after them.
        var all = new int[ChangeEventIds.Length + LogonEventIds.Length];
        ChangeEventIds.CopyTo(all, 0);
        LogonEventIds.CopyTo(all, ChangeEventIds.Length);
        return all;
    }

    /// <summary>
    /// Parse one event. Returns null for an event we do not track, or for one we
    /// throw away on purpose (a service logon, machine and built-in accounts).
    /// Malformed XML also returns null. One bad event must never stop a scan.
    /// </summary>
    public static ChangeRecord? Parse(string xml, ParserOptions? options = null)
    {
        // A null options argument means ParserOptions defaults.
        options ??= new ParserOptions();

        XDocument doc;
        try
        {
            // Malformed XML surfaces as XmlException and becomes null, so one bad event cannot
            // stop a scan.
            doc = XDocument.Parse(xml);
        }
        catch (XmlException)
        {
            return null;
        }

        // Elements are matched by LocalName, so the event namespace in the rendered XML never has
        // to be known.
        var sys = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "System");
        if (sys is null)
        {
            return null;
        }

        // Returns the text of a direct child of System, or "" when that child is absent; "" then
        // fails the number parses below.
        string Sys(string name) => sys.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";

        if (!int.TryParse(Sys("EventID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
        {
            return null;
        }

        // Both EventID and EventRecordID must parse with invariant culture; the record id later
        // feeds ChangeRecord.Key for de-duplication.
        if (!long.TryParse(Sys("EventRecordID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var recordId))
        {
            return null;
        }

        var created = sys.Elements().FirstOrDefault(e => e.Name.LocalName == "TimeCreated");
        var timeText = created?.Attribute("SystemTime")?.Value;
        // A SystemTime without an offset is taken as UTC. One carrying an offset is shifted to
        // UTC, so 12:00+02:00 becomes 10:00.
        if (!DateTimeOffset.TryParse(timeText, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var when))
        {
            return null;
        }

        var data = ReadData(doc);

        // Absent names and the placeholder "-" both read as "", and every later check relies on ""
        // meaning "not present".
        string D(string name) => data.TryGetValue(name, out var v) && v != "-" ? v : "";

        // Actor starts as the subject account for every kind; the lockout and logon cases clear
        // it, and 4672 moves it into Target.
        var record = new ChangeRecord
        {
            Dc = Sys("Computer"),
            RecordId = recordId,
            EventId = id,
            TimeUtc = when.UtcDateTime,
            Actor = Account(D("SubjectDomainName"), D("SubjectUserName")),
        };

        var extra = options.ExtraPrivilegedGroups;

        // Any id without a case falls to default and returns null.
        switch (id)
        {
            // ----- User accounts -----
            case 4720:
                User(record, ChangeKind.UserCreated, Severity.Medium, D);
                break;
            case 4722:
                User(record, ChangeKind.UserEnabled, Severity.Low, D);
                break;
            case 4725:
                User(record, ChangeKind.UserDisabled, Severity.Low, D);
                break;
            case 4726:
                User(record, ChangeKind.UserDeleted, Severity.Medium, D);
                break;
            case 4723:
                User(record, ChangeKind.PasswordChanged, Severity.Low, D);
                break;
            case 4724:
                User(record, ChangeKind.PasswordReset, Severity.Medium, D);
                break;
            case 4767:
                User(record, ChangeKind.UserUnlocked, Severity.Low, D);
                break;
            case 4738:
                User(record, ChangeKind.UserChanged, Severity.Low, D);
                // Example: SamAccountName "bob", DisplayName "<value not set>" and all other
                // fields "-" give a Detail of "SamAccountName=bob".
                var changed = ChangedUserFields
                    .Select(f => (Label: f, Value: D(f)))
                    .Where(x => x.Value.Length > 0 && x.Value != "<value not set>");
                record.Detail = string.Join("; ", changed.Select(x => x.Label + "=" + Trim(x.Value)));
                break;

            // 4740: the account is locked out.
            case 4740:
                // A lockout has no actor. When TargetDomainName is set, Detail becomes "from "
                // plus that value, and Describe shows it in parentheses.
                record.Kind = ChangeKind.UserLockedOut;
                record.Severity = Severity.Low;
                record.Actor = "";
                record.Target = D("TargetUserName");
                record.Detail = D("TargetDomainName").Length > 0 ? "from " + D("TargetDomainName") : "";
                break;

            // ----- Groups: which collapse onto one change -----
            case 4727:
            case 4731:
            case 4754: // created: global, local, universal
                // Three ids map to one kind; the scope text that tells them apart goes into Detail
                // through ScopeText.
                Group(record, ChangeKind.GroupCreated, D, extra);
                break;
            case 4730:
            case 4734:
            case 4758: // deleted
                Group(record, ChangeKind.GroupDeleted, D, extra);
                break;
            case 4728:
            case 4732:
            case 4756: // added to a group
                Membership(record, ChangeKind.GroupMemberAdded, id, D, extra);
                break;
            case 4729:
            case 4733:
            case 4757: // removed from a group
                Membership(record, ChangeKind.GroupMemberRemoved, id, D, extra);
                break;

            // Computers. The machine name is the account name, with a trailing '$'.
            case 4741:
                // Actor keeps the subject account; Target is the account name exactly as logged.
                record.Kind = ChangeKind.ComputerCreated;
                record.Severity = Severity.Low;
                record.Target = D("TargetUserName");
                break;
            case 4743:
                record.Kind = ChangeKind.ComputerDeleted;
                record.Severity = Severity.Low;
                record.Target = D("TargetUserName");
                break;

            // ----- Anything else: the generic directory-service events -----
            case 5136:
                record.Dn = D("ObjectDN");
                record.Target = record.Dn;
                var attribute = D("AttributeLDAPDisplayName");
                // Only this exact OperationType token yields "value added"; any other value,
                // including empty, is reported as "value deleted".
                var added = D("OperationType") == "%%14674";
                // The gPLink match ignores case, and it is the only 5136 attribute that raises
                // severity to Medium.
                if (attribute.Equals("gPLink", StringComparison.OrdinalIgnoreCase))
                {
                    record.Kind = ChangeKind.GpoLinkChanged;
                    record.Severity = Severity.Medium;
                }
                else
                {
                    record.Kind = ChangeKind.DirectoryObjectChanged;
                    record.Severity = Severity.Low;
                }

                // Example: attribute "description" with the added token gives "description value
                // added: " followed by the value, cut at 200 characters.
                record.Detail = $"{attribute} {(added ? "value added" : "value deleted")}: {Trim(D("AttributeValue"))}";

                // 5136 also fires when somebody edits the privileged group itself,
                // which is exactly the thing we want to hear.
                if (D("ObjectClass").Equals("group", StringComparison.OrdinalIgnoreCase)
                    && PrivilegedGroups.IsPrivileged(record.Dn, extra))
                {
                    record.Group = DnHelper.FirstRdnValue(record.Dn);
                    record.Privileged = true;
                }
                break;
            case 5137:
                record.Kind = ChangeKind.DirectoryObjectCreated;
                record.Severity = Severity.Low;
                record.Dn = D("ObjectDN");
                record.Target = record.Dn;
                record.Detail = "class: " + D("ObjectClass");
                break;
            case 5139:
                record.Kind = ChangeKind.DirectoryObjectMoved;
                record.Severity = Severity.Low;
                // For a move, Dn and Target take the new DN, and the old DN goes into Detail.
                record.Dn = D("NewObjectDN");
                record.Target = record.Dn;
                record.Detail = "from " + D("OldObjectDN");
                break;
            case 5141:
                record.Kind = ChangeKind.DirectoryObjectDeleted;
                record.Severity = Severity.Low;
                record.Dn = D("ObjectDN");
                record.Target = record.Dn;
                record.Detail = "class: " + D("ObjectClass");
                break;

            case 1102:
                // Actor stays the subject account, and ReadData can take that from UserData
                // children as well as from EventData.
                record.Kind = ChangeKind.AuditLogCleared;
                record.Severity = Severity.Critical;
                break;

            // ----- Logons: only when IncludeLogons is true -----
            case 4624:
                if (!options.IncludeLogons)
                {
                    return null;
                }

                // Noise accounts and LogonType "5" are dropped before any field is set.
                if (NoiseAccount(D("TargetUserName")) || D("LogonType") == "5")
                {
                    return null;
                }

                record.Kind = ChangeKind.LogonSuccess;
                record.Severity = Severity.Info;
                record.Actor = "";
                record.Target = Account(D("TargetDomainName"), D("TargetUserName"));
                record.Detail = LogonDetail(D);
                break;
            case 4625:
                if (!options.IncludeLogons)
                {
                    return null;
                }

                // Only an empty target name is dropped here; the NoiseAccount filter is not
                // applied to failed logons.
                if (D("TargetUserName").Length == 0)
                {
                    return null;
                }

                record.Kind = ChangeKind.LogonFailed;
                record.Severity = Severity.Low;
                record.Actor = "";
                record.Target = Account(D("TargetDomainName"), D("TargetUserName"));
                record.Detail = LogonDetail(D);
                break;
            case 4634:
                if (!options.IncludeLogons)
                {
                    return null;
                }

                if (NoiseAccount(D("TargetUserName")))
                {
                    return null;
                }

                record.Kind = ChangeKind.Logoff;
                record.Severity = Severity.Info;
                record.Actor = "";
                record.Target = Account(D("TargetDomainName"), D("TargetUserName"));
                break;
            case 4672:
                if (!options.IncludeLogons)
                {
                    return null;
                }

                // Machine accounts (HOST$) and built-in principals log this all day
                // and would drown the one logon that actually mattered.
                if (NoiseAccount(D("SubjectUserName")))
                {
                    return null;
                }

                record.Kind = ChangeKind.SpecialPrivileges;
                record.Severity = Severity.Info;
                // Target must be copied from Actor before Actor is cleared; swapping these two
                // lines would leave Target empty.
                record.Target = record.Actor;
                record.Actor = "";
                break;

            default:
                return null;
        }

        return record;
    }

    // --- kinds that carry target only ---

    private static void User(ChangeRecord r, ChangeKind kind, Severity sev,
        Func<string, string> d)
    {
        r.Kind = kind;
        r.Severity = sev;
        // Target becomes DOMAIN\name, or just the name when there is no domain, or "" when the
        // name is empty.
        r.Target = Account(d("TargetDomainName"), d("TargetUserName"));
    }

    private static void Group(ChangeRecord r, ChangeKind kind, Func<string, string> d,
        IReadOnlyCollection<string>? extra)
    {
        r.Kind = kind;
        // Group holds the bare name and Target the DOMAIN\name form; the privilege check uses the
        // bare name.
        r.Group = d("TargetUserName");
        r.Target = Account(d("TargetDomainName"), d("TargetUserName"));
        r.Privileged = PrivilegedGroups.IsPrivileged(r.Group, extra);
        // Creating or deleting a privileged group is High; any other group change is Low.
        r.Severity = r.Privileged ? Severity.High : Severity.Low;
        r.Detail = ScopeText(r.EventId);
    }

    private static void Membership(ChangeRecord r, ChangeKind kind, int id, Func<string, string> d,
        IReadOnlyCollection<string>? extra)
    {
        r.Kind = kind;
        r.Group = d("TargetUserName");

        // The member is recorded as a DN; where that is missing, only the SID is there.
        r.Dn = d("MemberName");
        // The escape handling in FirstRdnValue turns "CN=Smith\, Ann,OU=Staff" into "Smith, Ann".
        // When only MemberSid is present, Dn stays "" and Target is the SID text.
        r.Target = r.Dn.Length > 0 ? DnHelper.FirstRdnValue(r.Dn) : d("MemberSid");

        r.Privileged = PrivilegedGroups.IsPrivileged(r.Group, extra);
        // Example: adding a member to Domain Admins is High, removing one is Medium, and either
        // change in a non-privileged group is Low.
        r.Severity = r.Privileged
            ? (kind == ChangeKind.GroupMemberAdded ? Severity.High : Severity.Medium)
            : Severity.Low;
        r.Detail = ScopeText(id);
    }

    /// <summary>
    /// Ids outside these twelve map to "".
    /// </summary>
    private static string ScopeText(int id) => id switch
    {
        4727 or 4728 or 4729 or 4730 => "global group",
        4731 or 4732 or 4733 or 4734 => "local group",
        4754 or 4756 or 4757 or 4758 => "universal group",
        _ => "",
    };

    /// <summary>Type and source of a logon, for 4624 / 4625. Empty when there is nothing to add.</summary>
    private static string LogonDetail(Func<string, string> d)
    {
        var parts = new List<string>();

        var type = d("LogonType");
        if (type.Length > 0)
        {
            parts.Add("type " + type);
        }

        var ip = d("IpAddress");
        if (ip.Length > 0 && ip != "::1" && ip != "127.0.0.1")
        {
            parts.Add("from " + ip);
        }
        else if (d("WorkstationName").Length > 0)
        {
            parts.Add("from " + d("WorkstationName"));
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Accounts that log on to every machine all day and so swamp a logon tracker:
    /// machine accounts ("HOST$"), the window-manager and font-driver sessions, and
    /// the built-in system principals.
    /// </summary>
    private static bool NoiseAccount(string name) =>
        name.Length == 0
        || name.EndsWith('$')
        || name.Equals("ANONYMOUS LOGON", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("DWM-", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("UMFD-", StringComparison.OrdinalIgnoreCase)
        || name is "SYSTEM" or "LOCAL SERVICE" or "NETWORK SERVICE";

    /// <summary>Account name for display and for de-duplication. Empty when the name is empty.</summary>
    private static string Account(string domain, string name) =>
        name.Length == 0 ? "" : domain.Length > 0 ? domain + "\\" + name : name;

    /// <summary>
    /// A value longer than 200 characters keeps its first 200 followed by "...", 203 characters in
    /// all.
    /// </summary>
    private static string Trim(string s) => s.Length <= 200 ? s : s[..200] + "...";

    /// <summary>
    /// Every &lt;Data Name="..."&gt; under EventData and every child of the first
    /// element under &lt;UserData&gt;, keyed by name.
    /// </summary>
    private static Dictionary<string, string> ReadData(XDocument doc)
    {
        // Keys ignore case, so D("objectdn") and D("ObjectDN") find the same entry.
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Data elements are taken from anywhere in the document; those without a Name are skipped,
        // and a repeated name keeps its last value.
        foreach (var el in doc.Descendants().Where(e => e.Name.LocalName == "Data"))
        {
            if (el.Attribute("Name") is { Value.Length: > 0 } name)
            {
                data[name.Value] = el.Value.Trim();
            }
        }

        // UserData children are keyed by their own element name and read after EventData, so on a
        // name clash they win.
        var userData = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "UserData")?.Elements().FirstOrDefault();
        if (userData is not null)
        {
            foreach (var child in userData.Elements())
            {
                data[child.Name.LocalName] = child.Value.Trim();
            }
        }

        return data;
    }
}
