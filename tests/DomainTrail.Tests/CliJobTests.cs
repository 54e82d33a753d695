/*
 * Runs each CLI command through CliRun, in a temporary data folder at a fixed time, mostly on demo
 * data. Each test checks the exit code and the text written to the output and error streams, and
 * for exports the written file. Code 0 means success, 1 means problems found, and 2 means refused
 * or bad arguments.
 */
using DomainTrail.Cli;
using DomainTrail.Core.Reporting;

namespace DomainTrail.Tests;

/// <summary>Each command of the command line, on demo data, as a user starts it.</summary>
public class CliJobTests
{
    [Fact]
    public void Usage_and_argument_errors()
    {
        using var cli = new CliRun();
        // Without arguments the usage goes to the output stream with code 2, while --help exits
        // with 0.
        var none = cli.Run();
        Assert.Equal(2, none.Code);
        Assert.Contains(CliApp.Usage, none.Out);
        Assert.Equal(0, cli.Run("--help").Code);

        // Each bad argument gives code 2 and writes both its message and the usage to the error
        // stream.
        foreach (var (args, message) in new[]
                 {
                     (new[] { "frobnicate" }, "Unknown command 'frobnicate'."),
                     (new[] { "report", "--type", "everything", "--demo" }, "--type must be changes"),
                     (new[] { "report", "--type", "changes", "--days", "--html", "x.html" }, "--days needs a value."),
                 })
        {
            var r = cli.Run(args);
            Assert.Equal(2, r.Code);
            Assert.Contains(message, r.Err);
            Assert.Contains(CliApp.Usage, r.Err);
        }
    }

    [Fact]
    public void Collect_demo_writes_the_sample_history()
    {
        using var cli = new CliRun();
        var r = cli.Run("collect", "--demo");
        Assert.Equal(0, r.Code);
        // The count must be a positive number without leading zeros.
        Assert.Matches(@"Demo data written \([1-9]\d* sample events\)", r.Out);
    }

    [Theory]
    [InlineData("changes", ReportKind.Changes, @"CORP\Project-Phoenix")]
    [InlineData("privileged", ReportKind.PrivilegedChanges, "svc-backup2 / Domain Admins")]
    [InlineData("passwords", ReportKind.PasswordResets, "reset the password of")]
    [InlineData("lockouts", ReportKind.Lockouts, "WS-77")]
    [InlineData("stale", ReportKind.StaleAccounts, "old.contractor")]
    [InlineData("logons", ReportKind.Logons, "Logon collection is switched off")]
    public void Report_demo_to_the_screen_and_to_html(string type, ReportKind kind, string expected)
    {
        using var cli = new CliRun();
        // The screen report has the kind's title HTML-encoded in an h1 and the row expected for
        // that type.
        var screen = cli.Run("report", "--type", type, "--days", "5", "--demo");
        Assert.Equal(0, screen.Code);
        Assert.Contains("<h1>" + System.Net.WebUtility.HtmlEncode(ReportBuilder.Title(kind)) + "</h1>", screen.Out);
        Assert.Contains(expected, screen.Out);

        var html = Path.Combine(cli.Root, "report.html");
        // Asking for 30 days writes the free-edition notice that only 7 days are covered.
        var file = cli.Run("report", "--type", type, "--days", "30", "--html", html, "--demo");
        Assert.Equal(0, file.Code);
        Assert.StartsWith("Report written (", file.Out);
        Assert.Contains(expected, File.ReadAllText(html));
        Assert.Contains("Free edition: this report covers the last 7 days, not the 30 asked for.", File.ReadAllText(html));
    }

    [Theory]
    [InlineData("--csv")]
    [InlineData("--pdf")]
    public void Csv_and_pdf_are_refused_in_the_free_edition_before_anything_is_written(string option)
    {
        using var cli = new CliRun();
        var target = Path.Combine(cli.Root, "out");
        // The refusal comes before any output file is written, and even before demo data is
        // created.
        var r = cli.Run("report", "--type", "changes", option, target, "--demo");
        Assert.Equal(2, r.Code);
        Assert.Contains("CSV and PDF export need a license or the free trial", r.Err);
        Assert.False(File.Exists(target));
        Assert.False(Directory.Exists(Path.Combine(cli.Root, "DemoData")));
    }

    [Fact]
    public void Check_audit_demo_reports_the_subcategory_that_is_off()
    {
        using var cli = new CliRun();
        var r = cli.Run("check-audit", "--demo");
        // Code 1 because a problem is found. Only the dc02 section holds the NotAuditing line.
        Assert.Equal(1, r.Code);
        var dc02 = r.Out[r.Out.IndexOf("dc02.demo.local", StringComparison.Ordinal)..];
        Assert.Contains("[NotAuditing] Directory Service Changes: needs Success, now No Auditing", dc02);
        Assert.DoesNotContain("[NotAuditing]", r.Out[..r.Out.IndexOf("dc02.demo.local", StringComparison.Ordinal)]);
    }

    [Fact]
    public void License_commands_stay_in_the_free_edition()
    {
        using var cli = new CliRun();
        // Status succeeds, while trial and activate are refused with code 2 in this setup.
        var status = cli.Run("license", "status");
        Assert.Equal(0, status.Code);
        Assert.Contains("free edition is in force", status.Out);
        Assert.Contains("Free edition: the last 7 days", status.Out);

        var trial = cli.Run("license", "trial", "ann@corp.example");
        Assert.Equal(2, trial.Code);
        Assert.Contains("refused the trial", trial.Err);

        var activate = cli.Run("license", "activate", "ABCD-1234", "ann@corp.example");
        Assert.Equal(2, activate.Code);
        Assert.Contains("refused the activation", activate.Err);

        // A malformed email is refused before any server is contacted.
        var bad = cli.Run("license", "trial", "ann.corp.example");
        Assert.Equal(2, bad.Code);
        Assert.Contains("\"ann.corp.example\" is not a valid email address.", bad.Err);
        Assert.DoesNotContain("licensing server", bad.Out + bad.Err);
    }

    [Fact]
    public void Collect_without_a_domain_controller_is_refused()
    {
        using var cli = new CliRun();
        // Collecting real data with no DC in the settings is refused with code 2.
        var r = cli.Run("collect");
        Assert.Equal(2, r.Code);
        Assert.Contains("No domain controller is set up.", r.Err);
    }
}
