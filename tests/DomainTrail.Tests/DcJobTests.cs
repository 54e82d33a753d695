/*
 * Runs collect, the stale report and check-audit against per-DC folders written through StubDcs,
 * with the DC list saved to the CLI's settings file. The xUnit collection keeps these tests from
 * running in parallel with each other. Each test writes log, directory or auditpol files first,
 * then checks the command's text and exit code.
 */
using DomainTrail.Core.Config;

namespace DomainTrail.Tests;

/// <summary>The commands that read domain controllers, against the stand-ins in stubs/.</summary>
[Collection(nameof(StubDcs))]
public class DcJobTests
{
    private static readonly DateTime Now = CliRun.Now;

    /// <summary>
    /// Saves settings.json in the CLI's data folder, which the commands read.
    /// </summary>
    private static void Configure(CliRun cli, params string[] dcs)
    {
        var settings = new AppSettings();
        settings.Dcs.AddRange(dcs.Select(n => new DcConfig { Name = n }));
        SettingsStore.Save(settings, Path.Combine(cli.Root, "settings.json"));
    }

    /// <summary>
    /// The acting account fields shared by the events below.
    /// </summary>
    private static (string, string)[] Subject => [("SubjectUserName", "adm.jones"), ("SubjectDomainName", "CORP")];

    [Fact]
    public void Collect_reads_new_events_alerts_and_reports_gaps_and_failures()
    {
        using var dcs = new StubDcs();
        using var cli = new CliRun();
        // Only dc01 gets a log, so dc02 fails as unreachable and the run exits with 1.
        Configure(cli, "dc01.corp.example", "dc02.corp.example");
        // Of four events, only 3 are read; the logon from 8 days back is not among them. The group
        // add raises the alert, and event 1102 the cleared-log gap.
        var events = new List<string>
        {
            StubDcs.Event(4624, 1000, Now.AddDays(-8), ("TargetUserName", "ann"), ("LogonType", "3")),
            StubDcs.Event(4720, 1001, Now.AddHours(-3), [.. Subject, ("TargetUserName", "new.hire"), ("TargetDomainName", "CORP")]),
            StubDcs.Event(4728, 1002, Now.AddHours(-2), [.. Subject, ("MemberName", "CN=Eve Intruder,OU=Staff,DC=corp,DC=example"),
                ("TargetUserName", "Domain Admins"), ("TargetDomainName", "CORP")]),
            StubDcs.Event(1102, 1003, Now.AddHours(-1), Subject),
        };
        dcs.WriteLog("dc01.corp.example", [.. events]);

        var first = cli.Run("collect");
        Assert.Equal(1, first.Code);
        Assert.Contains("dc01.corp.example: 3 events read, 3 new", first.Out);
        Assert.Contains("dc02.corp.example: FAILED - The domain controller could not be reached (RPC).", first.Out);
        Assert.Contains("ALERT High: Eve Intruder was added to Domain Admins", first.Out);
        Assert.Contains("GAP dc01.corp.example: The Security log was cleared (event 1102).", first.Out);

        // The second run reads only the new password reset. No ALERT line appears, so earlier
        // alerts are not repeated and the reset raises none.
        events.Add(StubDcs.Event(4724, 1004, Now.AddMinutes(10), [.. Subject, ("TargetUserName", "ann"), ("TargetDomainName", "CORP")]));
        dcs.WriteLog("dc01.corp.example", [.. events]);
        var second = cli.RunAt(Now.AddMinutes(30), "collect");
        Assert.Contains("dc01.corp.example: 1 events read, 1 new", second.Out);
        Assert.DoesNotContain("ALERT", second.Out);
    }

    [Fact]
    public void Stale_report_reads_the_directory()
    {
        using var dcs = new StubDcs();
        using var cli = new CliRun();
        Configure(cli, "dc01.corp.example");
        // Builds one LDIF user entry with lastLogonTimestamp as a UTC FILETIME and whenCreated 400
        // days back.
        string User(string cn, string sam, int uac, DateTime? lastLogon, string category = "Person", string extraClass = "")
            => $"dn: CN={cn},OU=Staff,DC=corp,DC=example\nchangetype: add\nobjectClass: top\nobjectClass: person\n" +
               $"objectClass: organizationalPerson\nobjectClass: user\n{extraClass}" +
               $"objectCategory: CN={category},CN=Schema,CN=Configuration,DC=corp,DC=example\n" +
               $"sAMAccountName: {sam}\ndisplayName: {cn}\nuserAccountControl: {uac}\n" +
               (lastLogon is { } t ? $"lastLogonTimestamp: {t.ToFileTimeUtc()}\n" : "") +
               $"whenCreated: {Now.AddDays(-400):yyyyMMddHHmmss}.0Z\n";
        // 512 is a normal enabled account. 514 adds the disabled flag. 0x10200 adds "password
        // never expires". The computer uses 4096 and is 500 days stale.
        dcs.Write("dc01.corp.example", "directory.ldif", string.Join("\n",
            User("Stale Sam", "stale.sam", 512, Now.AddDays(-200)),
            User("Never Nora", "never.nora", 512, null),
            User("Svc Forever", "svc.forever", 0x10200, Now.AddDays(-1)),
            User("Gone Gary", "gone.gary", 514, Now.AddDays(-300)),
            User("WS01", "WS01$", 4096, Now.AddDays(-500), "Computer", "objectClass: computer\n")));

        var r = cli.Run("report", "--type", "stale");
        Assert.Equal(0, r.Code);
        // The last logon was 200 days back; a missing timestamp shows as "never".
        Assert.Contains("<td>stale.sam</td><td>Stale Sam</td><td>200</td>", r.Out);
        Assert.Contains("<td>never.nora</td><td>Never Nora</td><td>never</td>", r.Out);
        Assert.Contains("Enabled accounts whose password never expires (1)</h2>", r.Out);
        Assert.Contains("<td>svc.forever</td>", r.Out);
        // The disabled account and the computer account are left out.
        Assert.DoesNotContain("gone.gary", r.Out);
        Assert.DoesNotContain("WS01$", r.Out);
    }

    [Fact]
    public void Check_audit_reads_a_remote_dc_through_powershell()
    {
        using var dcs = new StubDcs();
        using var cli = new CliRun();
        Configure(cli, "dc01.corp.example");
        dcs.Write("dc01.corp.example", "auditpol.csv", """
            Machine Name,Policy Target,Subcategory,Subcategory GUID,Inclusion Setting,Exclusion Setting,Setting Value
            DC01,System,User Account Management,{0CCE9235-69AE-11D9-BED3-505054503030},Success,,1
            DC01,System,Computer Account Management,{0CCE9236-69AE-11D9-BED3-505054503030},Success,,1
            DC01,System,Security Group Management,{0CCE9237-69AE-11D9-BED3-505054503030},Success and Failure,,3
            DC01,System,Directory Service Changes,{0CCE923C-69AE-11D9-BED3-505054503030},No Auditing,,0
            DC01,System,Account Lockout,{0CCE9217-69AE-11D9-BED3-505054503030},Failure,,2
            """);
        // Its only event is 36 hours old, so the log holds about 1.5 days.
        dcs.WriteLog("dc01.corp.example", StubDcs.Event(4720, 7, Now.AddHours(-36), Subject));

        var r = cli.Run("check-audit");
        Assert.Equal(1, r.Code);
        Assert.Contains("dc01.corp.example  (source: auditpol over PowerShell remoting)", r.Out);
        Assert.Contains("[Ok] User Account Management: needs Success, now Success", r.Out);
        // Carriage returns are removed so the match works with either line ending.
        Assert.Contains("[NotAuditing] Directory Service Changes: needs Success, now No Auditing\n      Fix: In Group Policy Management", r.Out.Replace("\r", ""));
        Assert.Contains("[SmallLog] Security log size: needs history for at least a few days, now holds about 1.5 days", r.Out);
    }
}
