/*
 * Feeds single Security-log event XML strings, built by StubDcs.Event, through
 * EventXmlParser.Parse and checks the ChangeRecord fields it derives: kind, severity, actor,
 * target, group, detail and the privileged flag. The Parse helper adds the same subject fields,
 * record id and time to every event, so whole tuples can be compared. Parse gives null in three
 * cases: events it does not track, logons unless ParserOptions asks for them, and XML it cannot
 * read. The tests rely on that null rather than on exceptions.
 */
using DomainTrail.Core.Model;
using DomainTrail.Core.Parsing;

namespace DomainTrail.Tests;

public class ParserTests
{
    private static readonly DateTime When = new(2026, 3, 10, 9, 30, 0, DateTimeKind.Utc);
    private static readonly (string, string)[] Subject = [("SubjectUserName", "adm.jones"), ("SubjectDomainName", "CORP")];

    /// <summary>
    /// The null-forgiving operator is used because Parse yields null for untracked events, and
    /// every event sent through this helper is expected to parse.
    /// </summary>
    private static ChangeRecord Parse(int id, params (string, string)[] data)
        => EventXmlParser.Parse(StubDcs.Event(id, 42, When, [.. Subject, .. data]))!;

    [Fact]
    public void User_and_group_events()
    {
        var created = Parse(4720, ("TargetUserName", "new.hire"), ("TargetDomainName", "CORP"));
        // Actor and Target are each joined as domain backslash name, from the Subject and Target
        // fields, and the record id 42 and the time pass through unchanged.
        Assert.Equal((ChangeKind.UserCreated, Severity.Medium, @"CORP\adm.jones", @"CORP\new.hire", 42L, When),
            (created.Kind, created.Severity, created.Actor, created.Target, created.RecordId, created.TimeUtc));

        // The member arrives as a DN whose CN holds an escaped comma, and the target is that CN
        // with the escape removed. A privileged group raises severity to High.
        var added = Parse(4728, ("MemberName", @"CN=Lee\, Ann,OU=Staff,DC=corp,DC=example"), ("TargetUserName", "Domain Admins"));
        Assert.Equal((ChangeKind.GroupMemberAdded, Severity.High, true, "Lee, Ann", "Domain Admins", "global group"),
            (added.Kind, added.Severity, added.Privileged, added.Target, added.Group, added.Detail));
        // With no MemberName the SID becomes the target. An ordinary group gives Low severity, and
        // 4757 is described as a universal group where 4728 was a global one.
        var removed = Parse(4757, ("MemberSid", "S-1-5-21-9"), ("TargetUserName", "Sales"));
        Assert.Equal((ChangeKind.GroupMemberRemoved, Severity.Low, false, "S-1-5-21-9", "universal group"),
            (removed.Kind, removed.Severity, removed.Privileged, removed.Target, removed.Detail));
        // A group counts as privileged when ExtraPrivilegedGroups names it, even though this event
        // carries no subject fields.
        var extra = EventXmlParser.Parse(StubDcs.Event(4732, 1, When, ("TargetUserName", "Tier0 Ops")),
            new ParserOptions { ExtraPrivilegedGroups = ["Tier0 Ops"] })!;
        Assert.True(extra.Privileged);

        // Fields holding "-" or "<value not set>" are dropped, and the rest are joined as
        // name=value with "; " in event order. The 250-character value is cut to its first 200
        // characters plus "...".
        var changed = Parse(4738, ("TargetUserName", "ann"), ("SamAccountName", "-"), ("DisplayName", "Ann Lee"),
            ("HomeDirectory", "<value not set>"), ("UserAccountControl", "%%2089"), ("SidHistory", new string('x', 250)));
        Assert.Equal(ChangeKind.UserChanged, changed.Kind);
        Assert.Equal("DisplayName=Ann Lee; UserAccountControl=%%2089; SidHistory=" + new string('x', 200) + "...", changed.Detail);

        // A lockout ignores the subject, so Actor stays empty, and the domain field becomes the
        // source machine in Detail instead of a prefix on Target.
        var locked = Parse(4740, ("TargetUserName", "ann"), ("TargetDomainName", "WS-17"));
        Assert.Equal((ChangeKind.UserLockedOut, "", "ann", "from WS-17"), (locked.Kind, locked.Actor, locked.Target, locked.Detail));
    }

    [Fact]
    public void Directory_and_log_events()
    {
        // A 5136 change to gPLink gets its own kind. %%14674 reads as "added", and Detail is built
        // from attribute, operation and value.
        var link = Parse(5136, ("ObjectDN", "OU=Workstations,DC=corp,DC=example"), ("AttributeLDAPDisplayName", "gPLink"),
            ("OperationType", "%%14674"), ("AttributeValue", "[LDAP://cn={31B2F340}]"));
        Assert.Equal((ChangeKind.GpoLinkChanged, Severity.Medium, "gPLink value added: [LDAP://cn={31B2F340}]", false),
            (link.Kind, link.Severity, link.Detail, link.Privileged));

        // A 5136 change on any other object stays a plain directory change at Low severity. This
        // object's CN names a privileged group, so Privileged is set and Group holds that CN.
        // %%14675 reads as "deleted".
        var groupEdit = Parse(5136, ("ObjectDN", "CN=Domain Admins,CN=Users,DC=corp,DC=example"), ("ObjectClass", "group"),
            ("AttributeLDAPDisplayName", "description"), ("OperationType", "%%14675"), ("AttributeValue", "x"));
        Assert.Equal((ChangeKind.DirectoryObjectChanged, Severity.Low, true, "Domain Admins", "description value deleted: x"),
            (groupEdit.Kind, groupEdit.Severity, groupEdit.Privileged, groupEdit.Group, groupEdit.Detail));

        // For 5137 the whole DN is kept and the object class goes into Detail.
        var created = Parse(5137, ("ObjectDN", "CN=svc,OU=Admins,DC=corp,DC=example"), ("ObjectClass", "user"));
        Assert.Equal((ChangeKind.DirectoryObjectCreated, "CN=svc,OU=Admins,DC=corp,DC=example", "class: user"),
            (created.Kind, created.Dn, created.Detail));

        // Event 1102 carries its subject in UserData under the eventlog namespace, so the empty
        // EventData block the builder emits is replaced with it.
        var cleared = EventXmlParser.Parse(StubDcs.Event(1102, 7, When).Replace("<EventData></EventData>",
            "<UserData><LogFileCleared xmlns=\"http://manifests.microsoft.com/win/2004/08/windows/eventlog\">" +
            "<SubjectUserName>adm.jones</SubjectUserName><SubjectDomainName>CORP</SubjectDomainName></LogFileCleared></UserData>"))!;
        Assert.Equal((ChangeKind.AuditLogCleared, Severity.Critical, @"CORP\adm.jones"), (cleared.Kind, cleared.Severity, cleared.Actor));
    }

    [Fact]
    public void Logons_only_when_asked_and_without_noise()
    {
        // Without IncludeLogons, logon events are not parsed at all. With it, Target is
        // domain-qualified and Actor stays empty.
        var logons = new ParserOptions { IncludeLogons = true };
        string Logon(string user, string type = "3") => StubDcs.Event(4624, 1, When, ("TargetUserName", user),
            ("TargetDomainName", "CORP"), ("LogonType", type), ("IpAddress", "10.0.0.5"));

        Assert.Null(EventXmlParser.Parse(Logon("ann")));
        var logon = EventXmlParser.Parse(Logon("ann"), logons)!;
        Assert.Equal((ChangeKind.LogonSuccess, @"CORP\ann", "type 3, from 10.0.0.5", ""), (logon.Kind, logon.Target, logon.Detail, logon.Actor));
        // Machine accounts ending in $, DWM- session names and logon type 5 are dropped as noise,
        // yet a 4625 by a machine account is still kept.
        Assert.Null(EventXmlParser.Parse(Logon("WS01$"), logons));
        Assert.Null(EventXmlParser.Parse(Logon("DWM-3"), logons));
        Assert.Null(EventXmlParser.Parse(Logon("ann", "5"), logons));
        Assert.NotNull(EventXmlParser.Parse(StubDcs.Event(4625, 1, When, ("TargetUserName", "WS01$")), logons));
        var special = EventXmlParser.Parse(StubDcs.Event(4672, 1, When, Subject), logons)!;
        Assert.Equal((ChangeKind.SpecialPrivileges, @"CORP\adm.jones", ""), (special.Kind, special.Target, special.Actor));
        // The id list reaches 32 when logons are included.
        Assert.Equal(32, EventXmlParser.EventIdsToCollect(true).Count);
    }

    [Fact]
    public void Malformed_or_untracked_events_give_null()
    {
        // Truncated XML, an unknown id and a missing EventRecordID each give null.
        Assert.Null(EventXmlParser.Parse("<Event><System><EventID>4720"));
        Assert.Null(EventXmlParser.Parse(StubDcs.Event(4999, 1, When)));
        Assert.Null(EventXmlParser.Parse(StubDcs.Event(4720, 1, When).Replace("<EventRecordID>1</EventRecordID>", "")));
    }
}
