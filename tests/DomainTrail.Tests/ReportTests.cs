/*
 * Builds ReportContext objects over the seven days up to CliRun.Now and checks what ReportBuilder
 * derives from them. That covers warnings and coverage rows from gaps and bookmarks, the
 * stale-account tables, and the HTML, CSV and PDF output of ReportRenderers. Each test fills only
 * the parts of the context its report reads.
 */
using DomainTrail.Core.Accounts;
using DomainTrail.Core.Model;
using DomainTrail.Core.Reporting;
using DomainTrail.Core.Store;

namespace DomainTrail.Tests;

public class ReportTests
{
    private static readonly DateTime Now = CliRun.Now;

    /// <summary>
    /// NowUtc equals ToUtc, so every age is measured from the same fixed instant.
    /// </summary>
    private static ReportContext Context(params string[] dcs) => new()
    {
        FromUtc = Now.AddDays(-7), ToUtc = Now, NowUtc = Now, ConfiguredDcs = [.. dcs],
    };

    [Fact]
    public void Warnings_name_gaps_and_coverage()
    {
        var c = Context("dc01", "dc02", "dc03", "dc04");
        // Only the first gap touches the window, and only at its start edge. The gap 20 days back
        // lies outside and must be neither reported nor counted.
        c.Gaps =
        [
            new HistoryGap { Dc = "dc01", FromUtc = Now.AddDays(-8), ToUtc = Now.AddDays(-7), Text = "wrapped" },
            new HistoryGap { Dc = "dc01", FromUtc = Now.AddDays(-20), ToUtc = Now.AddDays(-19), Text = "old" },
        ];
        // The DC01 bookmark matches the configured dc01 despite case. The dc02 bookmark failed on
        // its last attempt, and dc03 is seven hours old, which is reported where one or two hours
        // are not. dc04 has no bookmark.
        c.Bookmarks =
        [
            new DcBookmark { Dc = "DC01", LastOkUtc = Now.AddHours(-1) },
            new DcBookmark { Dc = "dc02", LastOkUtc = Now.AddHours(-2), LastAttemptUtc = Now, LastError = "RPC down" },
            new DcBookmark { Dc = "dc03", LastOkUtc = Now.AddHours(-7) },
        ];
        var w = ReportBuilder.Warnings(c);
        // Warnings list gaps first, then controllers in configured order, and dc01 adds nothing
        // beyond its gap.
        Assert.Equal(4, w.Count);
        Assert.StartsWith("GAP on dc01, ", w[0]);
        Assert.EndsWith("UTC: wrapped", w[0]);
        Assert.EndsWith("RPC down", w[1]);
        Assert.StartsWith("dc03 was last collected", w[2]);
        Assert.Equal("dc04 has not been collected yet: nothing is known about it.", w[3]);
        // Column 3 of Coverage gives each controller's state in the same order.
        Assert.Equal(["1 gap(s) in this period", "last attempt failed", "collected", "never collected"],
            ReportBuilder.Coverage(c).Rows.Select(r => r[3]));
        Assert.Equal(["No domain controller is set up, so there is no history."], ReportBuilder.Warnings(Context()));
    }

    [Fact]
    public void Stale_accounts_skip_the_disabled_and_sort_never_logged_on_first()
    {
        var c = Context("dc01");
        // Last logon is passed as a file time, with 0 meaning never.
        c.Accounts =
        [
            AccountAnalyzer.FromAttributes("recent", "", "", 512, Now.AddDays(-10).ToFileTimeUtc(), Now.AddDays(-900)),
            AccountAnalyzer.FromAttributes("stale", "", "", 512, Now.AddDays(-120).ToFileTimeUtc(), Now.AddDays(-900)),
            AccountAnalyzer.FromAttributes("never", "", "", 512, 0, Now.AddDays(-100)),
            AccountAnalyzer.FromAttributes("new", "", "", 512, 0, Now.AddDays(-5)),
            AccountAnalyzer.FromAttributes("off", "", "", 514 | 0x10000, Now.AddDays(-400).ToFileTimeUtc(), Now.AddDays(-900)),
            AccountAnalyzer.FromAttributes("svc", "", "", 0x10200, Now.AddDays(-1).ToFileTimeUtc(), Now.AddDays(-900)),
        ];
        var report = ReportBuilder.Build(ReportKind.StaleAccounts, c);
        // Only "stale" (120 days idle) and "never" (created 100 days ago, no logon) are listed,
        // and never comes first. "recent" is too fresh, "new" is five days old, and "off" is left
        // out despite 400 idle days.
        Assert.Equal([["never", "never"], ["stale", "120"]], report.Tables[0].Rows.Select(r => new[] { r[0], r[2] }));
        // The account with flags 0x10200 goes into the second table.
        Assert.Equal(["svc"], report.Tables[1].Rows.Select(r => r[0]));
        Assert.Empty(report.Warnings);

        // A null account list means the read failed, and the table notes that rather than showing
        // an empty result.
        c.Accounts = null;
        Assert.StartsWith("The directory could not be read", ReportBuilder.Build(ReportKind.StaleAccounts, c).Tables[0].Note);
    }

    [Fact]
    public void Renderers_escape_html_guard_csv_formulas_and_paint_a_pdf()
    {
        var c = Context("dc01");
        // The actor holds markup and the target starts with =, to exercise HTML escaping and the
        // CSV guard.
        c.Records = [new ChangeRecord { Kind = ChangeKind.UserCreated, TimeUtc = Now.AddHours(-1), Dc = "dc01", Actor = "<b>x</b>", Target = "=cmd|' /C calc'!A0" }];
        var report = ReportBuilder.Build(ReportKind.Changes, c);

        var html = ReportRenderers.Html(report);
        Assert.Contains("&lt;b&gt;x&lt;/b&gt;", html);
        Assert.DoesNotContain("<b>x</b>", html);

        // CsvCell always quotes and doubles inner quotes. It prefixes ' to a cell starting with =
        // or -, unless the whole cell is a plain number: -12 stays as is, while -1+2 is guarded.
        Assert.Equal("\"'=SUM(A1)\"", ReportRenderers.CsvCell("=SUM(A1)"));
        Assert.Equal("\"'-cmd\"", ReportRenderers.CsvCell("-cmd"));
        Assert.Equal("\"-12\"", ReportRenderers.CsvCell("-12"));
        Assert.Equal("\"'-1+2\"", ReportRenderers.CsvCell("-1+2"));
        Assert.Equal("\"a \"\"b\"\", c\"", ReportRenderers.CsvCell("a \"b\", c"));
        Assert.Contains("\"'=cmd|' /C calc'!A0\"", ReportRenderers.Csv(report));

        var pdf = ReportRenderers.Pdf(report);
        // The PDF is checked only by its %PDF- header and a size above 1000 bytes.
        Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(pdf, 0, 5));
        Assert.True(pdf.Length > 1000);
    }
}
