/*
 * Generates a fixed, seeded demo data set: settings with two DCs, change records over a span of
 * days (30 by default), two history gaps, accounts, audit policy results and collection bookmarks.
 * All times are relative to a nowUtc the caller supplies. Records mixes random weekday churn with
 * hand-placed notable events that line up with the other sets. For example, the audit-log clear
 * matches the end of the cleared-log gap on dc02, and svc-deploy is created under the OU listed as
 * privileged. Populate writes records, gaps, bookmarks and the audit result into an EventStore, in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DomainTrail.Core.Accounts;
using DomainTrail.Core.Audit;
using DomainTrail.Core.Config;
using DomainTrail.Core.Model;
using DomainTrail.Core.Store;

namespace DomainTrail.Core.Demo;

/// <summary>
/// Realistic directory churn for demos and screenshots.
/// All data is generated in memory; nothing touches a domain controller.
/// </summary>
public static class DemoData
{
    /// <summary>
    /// These host names serve as DcConfig ids and as the Dc field of every generated record, gap
    /// and bookmark.
    /// </summary>
    public static readonly string[] DomainControllers = ["dc01.demo.local", "dc02.demo.local"];
    public const string Domain = "demo.local";

    private static readonly string[] People = ["alice.nguyen", "bob.martin", "carol.diaz", "dan.okafor", "erin.silva", "frank.weber", "grace.kim", "hector.ruiz", "ivy.chen", "jack.moore"];
    private static readonly string[] Admins = [@"CORP\adm.patel", @"CORP\adm.jones", @"CORP\helpdesk1"];

    public static AppSettings DemoSettings()
    {
        var s = new AppSettings { Domain = Domain, StaleDays = 90, RetentionDays = 365 };
        // Id is set to the host name rather than a random id, so credential keys come out as
        // "dc:dc01.demo.local".
        foreach (var dc in DomainControllers) s.Dcs.Add(new DcConfig { Id = dc, Name = dc });
        // Matches the DN of the svc-deploy object created in Records.
        s.Alerts.PrivilegedOus = ["OU=Admins"];
        return s;
    }

    public static List<ChangeRecord> Records(DateTime nowUtc, int days = 30, int seed = 42)
    {
        // The fixed seed makes the random churn repeat exactly for the same nowUtc, days and seed.
        var rnd = new Random(seed);
        var list = new List<ChangeRecord>();
        // Add pre-increments this, so the first record gets id 1001. Ids rise in insertion order,
        // not in time order.
        long id = 1000;
        void Add(string dc, DateTime t, ChangeKind kind, Severity sev, string actor, string target,
                 string group = "", string detail = "", bool priv = false, int eventId = 0, string dn = "")
            => list.Add(new ChangeRecord { RecordId = ++id, Dc = dc, EventId = eventId, TimeUtc = t, Kind = kind, Severity = sev, Actor = actor, Target = target, Group = group, Detail = detail, Privileged = priv, Dn = dn });
        // Counts from midnight of nowUtc.Date; for example, At(2, 10, 14) is 10:14 two days before
        // today.
        DateTime At(int daysAgo, int hour, int minute) => nowUtc.Date.AddDays(-daysAgo).AddHours(hour).AddMinutes(minute);
        string Dc() => DomainControllers[rnd.Next(DomainControllers.Length)];

        // routine daily churn
        for (int d = 0; d < days; d++)
        {
            var day = nowUtc.Date.AddDays(-d);
            // Weekend days get no routine churn.
            if (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) continue;
            for (int i = 0; i < rnd.Next(1, 4); i++)
                Add(Dc(), At(d, rnd.Next(8, 17), rnd.Next(60)), ChangeKind.PasswordReset, Severity.Medium,
                    @"CORP\helpdesk1", @"CORP\" + People[rnd.Next(People.Length)], eventId: 4724);
            // Each check is a separate draw: Next(4) == 0 fires on about one weekday in four,
            // Next(5) on about one in five, and so on. Hours come from Next(8, 17), which gives
            // 08:00 to 16:59.
            if (rnd.Next(4) == 0)
                Add(Dc(), At(d, rnd.Next(8, 17), rnd.Next(60)), ChangeKind.UserChanged, Severity.Low,
                    Admins[rnd.Next(Admins.Length)], @"CORP\" + People[rnd.Next(People.Length)], detail: "DisplayName=Updated", eventId: 4738);
            // The day offset in the target name keeps each new hire unique.
            if (rnd.Next(5) == 0)
                Add(Dc(), At(d, rnd.Next(8, 17), rnd.Next(60)), ChangeKind.UserCreated, Severity.Medium,
                    @"CORP\adm.patel", @"CORP\new.hire" + d, eventId: 4720);
            if (rnd.Next(6) == 0)
                Add(Dc(), At(d, rnd.Next(8, 17), rnd.Next(60)), ChangeKind.GroupMemberAdded, Severity.Low,
                    @"CORP\adm.jones", People[rnd.Next(People.Length)], "Sales-Team", "global group", eventId: 4728);
            if (rnd.Next(7) == 0)
                Add(Dc(), At(d, rnd.Next(8, 17), rnd.Next(60)), ChangeKind.UserDisabled, Severity.Low,
                    @"CORP\adm.jones", @"CORP\former.employee" + d, eventId: 4725);
            // Lockouts have no actor and a wider window: Next(7, 18) gives 07:00 to 17:59.
            if (rnd.Next(3) == 0)
                Add(Dc(), At(d, rnd.Next(7, 18), rnd.Next(60)), ChangeKind.UserLockedOut, Severity.Low,
                    "", People[rnd.Next(People.Length)], detail: "from WS-" + rnd.Next(10, 40), eventId: 4740);
        }
        // notable events
        Add("dc01.demo.local", At(2, 10, 14), ChangeKind.GroupMemberAdded, Severity.High, @"CORP\adm.patel", "svc-backup2", "Domain Admins", "global group", priv: true, eventId: 4728);
        // With the add on the line above, svc-backup2 stays in Domain Admins from 10:14 to 17:40
        // on the same day. These notable events ignore the days parameter, so they appear even
        // when fewer days are requested, as long as they fall at or before nowUtc.
        Add("dc01.demo.local", At(2, 17, 40), ChangeKind.GroupMemberRemoved, Severity.Medium, @"CORP\adm.patel", "svc-backup2", "Domain Admins", "global group", priv: true, eventId: 4729);
        Add("dc02.demo.local", At(9, 9, 5), ChangeKind.GroupMemberAdded, Severity.High, @"CORP\adm.jones", "bob.martin", "Backup Operators", "local group", priv: true, eventId: 4732);
        // Directory-service change events carry the object's DN in both Target and Dn.
        Add("dc01.demo.local", At(5, 14, 2), ChangeKind.GpoLinkChanged, Severity.Medium, @"CORP\adm.jones", "OU=Workstations,DC=demo,DC=local", detail: "gPLink value added: [LDAP://CN={31B2F340-016D-11D2-945F-00C04FB984F9},CN=Policies,CN=System,DC=demo,DC=local;0]", eventId: 5136, dn: "OU=Workstations,DC=demo,DC=local");
        Add("dc02.demo.local", At(3, 11, 30), ChangeKind.DirectoryObjectCreated, Severity.Low, @"CORP\adm.patel", @"CN=svc-deploy,OU=Admins,DC=demo,DC=local", detail: "class: user", eventId: 5137, dn: @"CN=svc-deploy,OU=Admins,DC=demo,DC=local");
        Add("dc01.demo.local", At(4, 16, 21), ChangeKind.GroupCreated, Severity.Low, @"CORP\adm.jones", @"CORP\Project-Phoenix", "Project-Phoenix", "global group", eventId: 4727);
        // account lockout burst (attack-style) - 14 lockouts in about 5 minutes
        for (int i = 0; i < 14; i++)
            Add("dc01.demo.local", At(1, 8, 2).AddSeconds(i * 25), ChangeKind.UserLockedOut, Severity.Low, "", People[i % People.Length], detail: "from WS-77", eventId: 4740);
        // critical: audit log cleared six days ago
        Add("dc02.demo.local", At(6, 3, 12), ChangeKind.AuditLogCleared, Severity.Critical, @"CORP\adm.jones", "", eventId: 1102);

        // Drops anything later than nowUtc, such as churn drawn for later hours of today, then
        // sorts by time.
        return list.Where(r => r.TimeUtc <= nowUtc).OrderBy(r => r.TimeUtc).ToList();
    }

    /// <summary>Two history gaps: a cleared Security log and a wrapped one.</summary>
    public static List<HistoryGap> Gaps(DateTime nowUtc) =>
    [
        new()
        {
            // The gap ends at 03:12 six days back, which is the time of the event-1102 record in
            // Records, and is detected 48 minutes later.
            Dc = "dc02.demo.local",
            Kind = GapKind.LogCleared,
            FromUtc = nowUtc.Date.AddDays(-7).AddHours(18),
            ToUtc = nowUtc.Date.AddDays(-6).AddHours(3).AddMinutes(12),
            DetectedUtc = nowUtc.Date.AddDays(-6).AddHours(4),
            Text = "The Security log was cleared (event 1102). Changes made before the clear and not yet collected are gone."
        },
        new()
        {
            Dc = "dc01.demo.local",
            Kind = GapKind.LogWrapped,
            FromUtc = nowUtc.Date.AddDays(-15).AddHours(2),
            ToUtc = nowUtc.Date.AddDays(-14).AddHours(20),
            DetectedUtc = nowUtc.Date.AddDays(-14).AddHours(21),
            Text = "The Security log wrapped: 18204 records were overwritten before they were collected. Changes in this period are missing. Make the Security log larger (at least 1 GB on a domain controller) or collect more often."
        }
    ];

    public static List<AdAccount> Accounts(DateTime nowUtc)
    {
        var list = new List<AdAccount>();
        // Staff last logons are i*11 % 40 days ago; for example, i = 4 gives 44 % 40 = 4. So all
        // ten fall within 40 days.
        for (int i = 0; i < People.Length; i++)
            list.Add(new AdAccount { SamAccountName = People[i], DisplayName = People[i].Replace('.', ' '), Dn = $"CN={People[i]},OU=Staff,DC=demo,DC=local", Enabled = true, LastLogonUtc = nowUtc.AddDays(-(i * 11 % 40)), WhenCreatedUtc = nowUtc.AddDays(-800) });
        // Among the extra accounts below, every one except svc-sql has a last logon older than the
        // 90-day StaleDays of DemoSettings or none at all (temp.audit). The two service accounts
        // have passwords that never expire.
        list.Add(new AdAccount { SamAccountName = "old.contractor", DisplayName = "Old Contractor", Dn = "CN=old.contractor,OU=Contractors,DC=demo,DC=local", Enabled = true, LastLogonUtc = nowUtc.AddDays(-212), WhenCreatedUtc = nowUtc.AddDays(-900) });
        list.Add(new AdAccount { SamAccountName = "temp.audit", DisplayName = "Temp Audit", Dn = "CN=temp.audit,OU=Staff,DC=demo,DC=local", Enabled = true, LastLogonUtc = null, WhenCreatedUtc = nowUtc.AddDays(-400) });
        list.Add(new AdAccount { SamAccountName = "svc-sql", DisplayName = "SQL Service", Dn = "CN=svc-sql,OU=Service,DC=demo,DC=local", Enabled = true, LastLogonUtc = nowUtc.AddDays(-1), WhenCreatedUtc = nowUtc.AddDays(-1500), PasswordNeverExpires = true });
        list.Add(new AdAccount { SamAccountName = "svc-backup", DisplayName = "Backup Service", Dn = "CN=svc-backup,OU=Service,DC=demo,DC=local", Enabled = true, LastLogonUtc = nowUtc.AddDays(-130), WhenCreatedUtc = nowUtc.AddDays(-1500), PasswordNeverExpires = true });
        list.Add(new AdAccount { SamAccountName = "disabled.user", DisplayName = "Disabled User", Dn = "CN=disabled.user,OU=Staff,DC=demo,DC=local", Enabled = false, LastLogonUtc = nowUtc.AddDays(-500), WhenCreatedUtc = nowUtc.AddDays(-900) });
        return list;
    }

    /// <summary>Both DCs compliant-ish: dc01 meets every need, dc02 has one subcategory turned off.</summary>
    public static AuditCheckResult Audit(DateTime nowUtc)
    {
        // Uses the same DC list as DemoSettings, so the audit result names the same DCs.
        var settings = DemoSettings();
        var result = new AuditCheckResult { CheckedUtc = nowUtc };
        foreach (var dc in settings.Dcs)
        {
            // Keyed by GUID with case ignored. Every need gets the setting it asks for, and the
            // Logon subcategory always gets both success and failure auditing.
            var settingsByGuid = new Dictionary<string, AuditSetting>(AuditPolicyChecker.Needs.Select(n =>
                new KeyValuePair<string, AuditSetting>(n.Guid, new AuditSetting(n.NeedSuccess || n.Subcategory == "Logon", n.NeedFailure || n.Subcategory == "Logon"))), StringComparer.OrdinalIgnoreCase);
            // Only dc02 gets this one subcategory switched off, so the two DCs differ in exactly
            // one entry.
            if (dc.Name.StartsWith("dc02", StringComparison.Ordinal))
                settingsByGuid["0CCE923C-69AE-11D9-BED3-505054503030"] = new AuditSetting(false, false);
            result.Dcs.Add(AuditPolicyChecker.Check(dc,
                new AuditPolicyRead("auditpol on this domain controller (demo)", AuditPolicySource.AuditpolLimits, true, settingsByGuid, ""),
                false, null, nowUtc));
        }
        return result;
    }

    /// <summary>
    /// One bookmark per DC: the last successful collection is at nowUtc and the newest event 20
    /// minutes earlier.
    /// </summary>
    public static List<DcBookmark> Bookmarks(DateTime nowUtc) =>
        DomainControllers.Select(dc => new DcBookmark { Dc = dc, LastRecordId = 99999, LastOkUtc = nowUtc, LastAttemptUtc = nowUtc, LastEventUtc = nowUtc.AddMinutes(-20) }).ToList();

    /// <summary>Populate an EventStore with demo data (30 days by default).</summary>
    public static void Populate(EventStore store, DateTime nowUtc, int days = 30)
    {
        // Uses the default seed 42, so repeated populates with the same now and days give
        // identical records.
        store.Append(Records(nowUtc, days), null);
        foreach (var g in Gaps(nowUtc)) store.AddGap(g);
        foreach (var b in Bookmarks(nowUtc)) store.SaveBookmark(b);
        store.SaveAudit(Audit(nowUtc));
    }
}
