/*
 * Tests the audit-policy check. AuditPolicyParser.Parse reads an auditpol CSV report into settings
 * keyed by subcategory GUID. AuditPolicyChecker.Check compares one DC's read settings, and its
 * Security log info, with what collection needs, giving a status and fix per subcategory. CheckAll
 * runs this over every configured DC and turns failures into rows instead of exceptions.
 */
using DomainTrail.Core.Audit;
using DomainTrail.Core.Collector;
using DomainTrail.Core.Config;

namespace DomainTrail.Tests;

public class AuditTests
{
    private static readonly DateTime Now = CliRun.Now;
    /// <summary>
    /// Upper-case GUIDs without braces, the form the parser's dictionary is expected to use as
    /// keys.
    /// </summary>
    private const string UserAccounts = "0CCE9235-69AE-11D9-BED3-505054503030";
    private const string DirectoryChanges = "0CCE923C-69AE-11D9-BED3-505054503030";
    private const string Lockout = "0CCE9217-69AE-11D9-BED3-505054503030";

    [Fact]
    public void Parser_reads_quotes_braces_and_the_numeric_fallback()
    {
        // The input has a preamble line, a quoted name with an embedded comma and doubled quotes,
        // a lower-case braced GUID, a non-English inclusion text, a bad GUID and a truncated row.
        var settings = AuditPolicyParser.Parse(
            "auditpol report\r\n" +
            "Machine Name,Policy Target,Subcategory,Subcategory GUID,Inclusion Setting,Exclusion Setting,Setting Value\r\n" +
            "DC01,System,\"Account, Management \"\"users\"\"\",{0cce9235-69ae-11d9-bed3-505054503030},Success and Failure,,3\r\n" +
            $"DC01,System,Directory Service Changes,{DirectoryChanges},,,2\r\n" +
            $"DC01,System,Account Lockout,{Lockout},Erfolg,,0\r\n" +
            "DC01,System,Broken,not-a-guid,Success,,1\r\n" +
            "DC01,System");
        // The lower-case braced GUID is found under the upper-case key, and "Success and Failure"
        // gives both flags.
        Assert.Equal(new AuditSetting(true, true), settings[UserAccounts]);
        // An empty inclusion text falls back to the numeric value 2, which gives (false, true).
        Assert.Equal(new AuditSetting(false, true), settings[DirectoryChanges]);
        // The unrecognised inclusion text ends as (false, false), the same as its value 0.
        Assert.Equal(new AuditSetting(false, false), settings[Lockout]);
        // The bad-GUID row and the truncated row are dropped, leaving 3.
        Assert.Equal(3, settings.Count);
        // A report without a GUID column yields no settings.
        Assert.Empty(AuditPolicyParser.Parse("Subcategory,Inclusion Setting\nLogon,Success"));
    }

    /// <summary>
    /// Builds a successful read from the given GUID and setting pairs.
    /// </summary>
    private static AuditPolicyRead Read(params (string Guid, AuditSetting Setting)[] settings)
        => new("auditpol", "", true, settings.ToDictionary(s => s.Guid, s => s.Setting), "");

    [Fact]
    public void Checker_gives_each_status_with_its_fix()
    {
        var dc = new DcConfig { Name = "dc01" };
        var result = AuditPolicyChecker.Check(dc, Read((UserAccounts, new(true, false)), (DirectoryChanges, new(false, false)),
            (Lockout, new(true, true)), ("0CCE9215-69AE-11D9-BED3-505054503030", new(true, false))), logonsCollected: false,
            new LogInfo(true, 1, 10, Now.AddDays(-2)), Now);
        AuditFinding Finding(string name) => result.Findings.Single(f => f.Subcategory == name);

        Assert.Equal((AuditStatus.Ok, ""), (Finding("User Account Management").Status, Finding("User Account Management").Fix));
        Assert.Equal(AuditStatus.NotAuditing, Finding("Directory Service Changes").Status);
        Assert.Contains("auditpol /set /subcategory:\"Directory Service Changes\" /success:enable.", Finding("Directory Service Changes").Fix);
        Assert.Equal(AuditStatus.Ok, Finding("Account Lockout").Status);
        // A subcategory missing from the read is Unknown and says it was not reported.
        Assert.Equal((AuditStatus.Unknown, "not reported by auditpol"), (Finding("Security Group Management").Status, Finding("Security Group Management").Current));
        // Logon is read as Success, but logons are not collected, so it is NotNeeded.
        Assert.Equal((AuditStatus.NotNeeded, "Success"), (Finding("Logon").Status, Finding("Logon").Current));
        // The oldest event is 2 days old, so the log is SmallLog. At 3 days (the next check) it is
        // Ok.
        Assert.Equal((AuditStatus.SmallLog, "holds about 2 days"), (Finding("Security log size").Status, Finding("Security log size").Current));
        Assert.True(result.HasProblem);

        var withLogons = AuditPolicyChecker.Check(dc, Read(("0CCE9215-69AE-11D9-BED3-505054503030", new(true, false))), true,
            new LogInfo(true, 1, 10, Now.AddDays(-3)), Now);
        Assert.Equal(AuditStatus.NotAuditing, withLogons.Findings.Single(f => f.Subcategory == "Logon").Status);
        Assert.Equal(AuditStatus.Ok, withLogons.Findings.Single(f => f.Subcategory == "Security log size").Status);
    }

    /// <summary>
    /// Throws for DC names starting with "bad" and records each domain it is asked for.
    /// </summary>
    private sealed class ThrowingSource : IAuditPolicySource
    {
        public List<string> Domains { get; } = new();

        public AuditPolicyRead Read(DcConfig dc, string domainDnsName)
        {
            Domains.Add(domainDnsName);
            return dc.Name.StartsWith("bad", StringComparison.Ordinal) ? throw new InvalidOperationException("no answer") : AuditTests.Read();
        }
    }

    [Fact]
    public void A_source_that_throws_becomes_a_row_and_the_domain_comes_from_the_name()
    {
        var settings = new AppSettings();
        settings.Dcs.AddRange([new DcConfig { Name = "bad.corp.example" }, new DcConfig { Name = " " }, new DcConfig { Name = "dc2" }]);
        var source = new ThrowingSource();
        // The log-info callback throws for every DC.
        var result = AuditPolicyChecker.CheckAll(settings, source, _ => throw new IOException(), Now);

        // The blank-named DC is skipped. The failing one still gets a row.
        Assert.Equal(["bad.corp.example", "dc2"], result.Dcs.Select(d => d.Dc));
        Assert.Equal("no answer", result.Dcs[0].Error);
        // Logon and Special Logon are left out here; every other finding of the failed DC is
        // Unknown.
        Assert.All(result.Dcs[0].Findings.Where(f => f.Subcategory is not ("Logon" or "Special Logon")), f => Assert.Equal(AuditStatus.Unknown, f.Status));
        // The domain is the part of the name after the first dot. "dc2" has no dot, so its domain
        // is empty.
        Assert.Equal(["corp.example", ""], source.Domains);
        // When log info cannot be read, no log-size finding is made.
        Assert.DoesNotContain(result.Dcs[1].Findings, f => f.Subcategory == "Security log size");

        // A configured domain, trimmed, takes precedence over the DC name.
        settings.Domain = " corp.local ";
        Assert.Equal("corp.local", AuditPolicyChecker.DomainOf(settings.Dcs[0], settings));
    }
}
