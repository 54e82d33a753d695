/*
 * Turns a ReportContext into a Report for one ReportKind. Build keeps only the records inside the
 * period, newest first. It then adds the tables for that kind and always ends with the coverage
 * table. Warnings and Coverage look at the same gaps and bookmarks, matching domain controller
 * names without regard to case, so the warning lines and the status column agree. A stale-account
 * report is built from Accounts rather than Records and skips the gap warnings.
 */
using DomainTrail.Core.Accounts;
using DomainTrail.Core.Model;
using DomainTrail.Core.Store;

namespace DomainTrail.Core.Reporting;

/// <summary>Everything a report is built from. Pure: no store, no server, no directory in here.</summary>
public sealed class ReportContext
{
    /// <summary>
    /// FromUtc and ToUtc are inclusive at both ends: a record stamped exactly at ToUtc is in the
    /// report.
    /// </summary>
    public DateTime FromUtc;
    public DateTime ToUtc;
    public string Domain = "";
    /// <summary>
    /// NowUtc sets the generated time and the "as of" period of a stale-account report. It is also
    /// the reference for stale days and for the six-hour freshness check in Warnings.
    /// </summary>
    public DateTime NowUtc;
    public string PreparedBy = "DomainTrail (vendor.example)";
    public string ToolVersion = "";
    /// <summary>
    /// Records may reach outside the period: Build and Coverage each apply the FromUtc/ToUtc filter
    /// themselves.
    /// </summary>
    public IReadOnlyList<ChangeRecord> Records = [];
    public IReadOnlyList<HistoryGap> Gaps = [];
    public IReadOnlyList<DcBookmark> Bookmarks = [];
    /// <summary>All DCs the user is meant to see (so a DC with no data yet is still in the report).</summary>
    public List<string> ConfiguredDcs = [];
    /// <summary>Stale-account report: the enumerated accounts.</summary>
    public IReadOnlyList<AdAccount>? Accounts;
    public int StaleDays = 90;
    /// <summary>True when logon collection is switched on.</summary>
    public bool LogonsCollected;
    /// <summary>
    /// Added as a warning to every report kind when non-empty, stale accounts included, after any
    /// coverage warnings.
    /// </summary>
    public string EditionNote = "";
}

public static class ReportBuilder
{
    public const string Disclaimer =
        "This report is evidence of what the domain controllers' Security event logs show " +
        "for the period and the domain controllers listed, as collected by DomainTrail. It is not " +
        "an audit opinion, a certification or a statement of compliance with any standard or law. An " +
        "event that was not audited, was overwritten, or was made on a domain controller that was " +
        "not collected is not in it. Periods marked as gaps are unknown, not quiet.";

    /// <summary>
    /// Tables come in a fixed order: the kind-specific tables first, then Coverage last for every
    /// kind, StaleAccounts included.
    /// </summary>
    public static Report Build(ReportKind kind, ReportContext c)
    {
        var r = new Report
        {
            Title = Title(kind),
            Period = kind == ReportKind.StaleAccounts
                ? $"as of {c.NowUtc:yyyy-MM-dd HH:mm} UTC"
                : $"{c.FromUtc:yyyy-MM-dd HH:mm} to {c.ToUtc:yyyy-MM-dd HH:mm} UTC",
            Domain = c.Domain,
            GeneratedUtc = c.NowUtc,
            PreparedBy = c.PreparedBy,
            ToolVersion = c.ToolVersion,
        };
        if (kind != ReportKind.StaleAccounts)
        {
            // The coverage warnings belong to a history report, not to one about the
            // directory as it is now: a stale-account listing does not read the event
            // logs, so it says so on its own and needs no "data gap" line.
            r.Warnings.AddRange(Warnings(c));
        }
        if (!string.IsNullOrEmpty(c.EditionNote))
        {
            r.Warnings.Add(c.EditionNote);
        }
        // Both ends are inclusive and the list is newest first. Every table below keeps this
        // order, and Top/TopEvents ties fall back to it.
        var recs = c.Records.Where(r => r.TimeUtc >= c.FromUtc && r.TimeUtc <= c.ToUtc).OrderByDescending(r => r.TimeUtc).ToList();

        switch (kind)
        {
            case ReportKind.Changes:
                r.Tables.Add(Summary(recs));
                // Logon kinds are left out here and in Summary, so logon events appear only in the
                // Logons report.
                r.Tables.Add(ChangeTable("All changes", recs.Where(r => !ChangeText.IsLogon(r.Kind)).ToList()));
                break;
            case ReportKind.PrivilegedChanges:
                r.Tables.Add(ChangeTable("Changes to privileged groups",
                    recs.Where(r => r.Privileged).ToList(),
                    "Privileged groups: " + string.Join(", ", PrivilegedGroups.BuiltIn) + " (and any groups added in the settings)."));
                break;
            case ReportKind.PasswordResets:
                r.Tables.Add(ChangeTable("Password changes and resets",
                    recs.Where(r => r.Kind is ChangeKind.PasswordChanged or ChangeKind.PasswordReset).ToList(),
                    "A reset is made by an administrator for someone else; a change is made by the account's owner."));
                break;
            case ReportKind.Lockouts:
                var l = recs.Where(r => r.Kind == ChangeKind.UserLockedOut).ToList();
                // Only a Detail that begins with "from " (five characters, case-sensitive) is read
                // as a source. For example, "from WS01" groups under "WS01"; any other Detail
                // groups under "unknown".
                r.Tables.Add(Top("Top lockout sources (the computer the bad passwords came from)", "Source computer",
                    l.GroupBy(r => r.Detail.StartsWith("from ", StringComparison.Ordinal) ? r.Detail[5..] : "unknown")));
                r.Tables.Add(Top("Most locked-out accounts", "Account", l.GroupBy(r => r.Target)));
                r.Tables.Add(ChangeTable("All lockouts", l));
                break;
            case ReportKind.StaleAccounts:
                r.Tables.AddRange(StaleTables(c));
                break;
            case ReportKind.Logons:
                r.Tables.AddRange(LogonTables(c, recs));
                break;
        }
        r.Tables.Add(Coverage(c));
        return r;
    }

    public static string Title(ReportKind k) => k switch
    {
        ReportKind.Changes => "Who changed what: all changes",
        ReportKind.PrivilegedChanges => "Privileged group changes",
        ReportKind.PasswordResets => "Password changes and resets",
        ReportKind.Lockouts => "Account lockouts",
        ReportKind.StaleAccounts => "Stale accounts and passwords that never expire",
        ReportKind.Logons => "Logon summary",
        _ => k.ToString(),
    };

    /// <summary>
    /// Where the evidence has a hole or a bookmark is behind: a computer that was off,
    /// unreachable, or could not be read.
    /// </summary>
    public static List<string> Warnings(ReportContext c)
    {
        var w = new List<string>();
        // A gap counts if it overlaps the period at all. With a period of 10:00 to 12:00, a gap
        // from 09:00 to 10:00 is listed because it ends exactly at FromUtc. Gaps are listed by
        // start time.
        foreach (var g in c.Gaps.Where(g => g.ToUtc >= c.FromUtc && g.FromUtc <= c.ToUtc).OrderBy(g => g.FromUtc))
        {
            w.Add($"GAP on {g.Dc}, {g.FromUtc:yyyy-MM-dd HH:mm} to {g.ToUtc:yyyy-MM-dd HH:mm} UTC: {g.Text}");
        }
        foreach (var dc in c.ConfiguredDcs)
        {
            // If two bookmarks share a name in different case, the first one in Bookmarks is used.
            var bm = c.Bookmarks.FirstOrDefault(x => x.Dc.Equals(dc, StringComparison.OrdinalIgnoreCase));
            // A missing bookmark and one with no successful read give the same message, and no
            // other check runs for that DC.
            if (bm?.LastOkUtc is null)
            {
                w.Add($"{dc} has not been collected yet: nothing is known about it.");
                continue;
            }
            // A failed last attempt is reported instead of the staleness check, never together
            // with it.
            if (bm.LastError.Length > 0)
            {
                w.Add($"{dc} could not be read at the last attempt ({bm.LastAttemptUtc:yyyy-MM-dd HH:mm} UTC); the history ends at {bm.LastOkUtc:yyyy-MM-dd HH:mm} UTC. {bm.LastError}");
            }
            else if (c.NowUtc - bm.LastOkUtc > TimeSpan.FromHours(6) && c.ToUtc > bm.LastOkUtc)
            {
                w.Add($"{dc} was last collected {bm.LastOkUtc:yyyy-MM-dd HH:mm} UTC; later changes are not in this report.");
            }
        }
        // With no DCs the loop adds nothing, so this is the only bookmark-related line; gap lines
        // can still precede it.
        if (c.ConfiguredDcs.Count == 0)
        {
            w.Add("No domain controller is set up, so there is no history.");
        }
        return w;
    }

    private static ReportTable Summary(List<ChangeRecord> recs)
    {
        var t = new ReportTable { Title = "Summary by category", Columns = ["Category", "Changes", "Highest severity"] };
        // One row per category, largest count first, with the maximum Severity value printed by
        // its ToString. Categories with equal counts stay in first-seen order of the newest-first
        // list.
        t.Rows = recs.Where(r => !ChangeText.IsLogon(r.Kind)).GroupBy(r => ChangeText.Category(r.Kind)).OrderByDescending(g => g.Count())
            .Select(g => new[] { g.Key, g.Count().ToString(), g.Max(r => r.Severity).ToString() }).ToList();
        // The note depends on the whole period's records, logons included, not only on the rows
        // shown.
        t.Note = recs.Count == 0 ? "No matching events are stored for this period (see the coverage table: that is not the same as nothing changing)." : "";
        return t;
    }

    public static ReportTable ChangeTable(string title, List<ChangeRecord> recs, string note = "")
    {
        var t = new ReportTable
        {
            Title = title,
            Columns = ["When (UTC)", "Who", "What", "Target", "Domain controller", "Severity", "Privileged"],
        };
        // Target and Group are joined as "Target / Group" when a group is set, otherwise Target
        // alone.
        t.Rows = recs.Select(r => new[]
        {
            r.TimeUtc.ToString("yyyy-MM-dd HH:mm:ss"), r.Actor, r.Summary,
            string.IsNullOrEmpty(r.Group) ? r.Target : r.Target + " / " + r.Group,
            r.Dc, r.Severity.ToString(), r.Privileged ? "yes" : "",
        }).ToList();
        // The empty-table sentence ends with a space so that a caller's note reads on after it.
        t.Note = (recs.Count == 0 ? "No matching events are stored for this period. " : "") + note;
        return t;
    }

    private static ReportTable Top(string title, string firstColumn, IEnumerable<IGrouping<string, ChangeRecord>> groups)
    {
        var t = new ReportTable { Title = title, Columns = [firstColumn, "Lockouts", "Last seen (UTC)"] };
        // At most 20 rows, by count descending. Last seen is the latest TimeUtc in each group.
        t.Rows = groups.OrderByDescending(g => g.Count()).Take(20)
            .Select(g => new[] { g.Key, g.Count().ToString(), g.Max(r => r.TimeUtc).ToString("yyyy-MM-dd HH:mm") }).ToList();
        return t;
    }

    private static List<ReportTable> StaleTables(ReportContext c)
    {
        // A null list means the directory could not be read. The single table returned has a note
        // but no columns or rows.
        if (c.Accounts is null)
        {
            return [new ReportTable { Title = "Stale accounts", Note = "The directory could not be read, so this report is not available. Check the domain controller name and the account (any domain user can read it)." }];
        }
        // Staleness is measured against NowUtc and StaleDays. A null DaysSinceLogon is printed as
        // "never" below.
        var stale = AccountAnalyzer.Stale(c.Accounts, c.StaleDays, c.NowUtc);
        var never = AccountAnalyzer.PasswordNeverExpires(c.Accounts);
        return
        [
            new ReportTable
            {
                Title = $"Enabled accounts with no logon for {c.StaleDays} days or more ({stale.Count})",
                Columns = ["Account", "Name", "Days since logon", "Detail", "Distinguished name"],
                Rows = stale.Select(s => new[] { s.Account.SamAccountName, s.Account.DisplayName, s.DaysSinceLogon?.ToString() ?? "never", s.Reason, s.Account.Dn }).ToList(),
                Note = AccountAnalyzer.LagNote,
            },
            new ReportTable
            {
                Title = $"Enabled accounts whose password never expires ({never.Count})",
                Columns = ["Account", "Name", "Distinguished name"],
                Rows = never.Select(a => new[] { a.SamAccountName, a.DisplayName, a.Dn }).ToList(),
            },
        ];
    }

    private static List<ReportTable> LogonTables(ReportContext c, List<ChangeRecord> recs)
    {
        // When collection is off, only this note is returned, even if logon records happen to be
        // stored.
        if (!c.LogonsCollected)
        {
            return [new ReportTable { Title = "Logon summary", Note = "Logon collection is switched off (it is off by default because a domain controller writes a very large number of logon events). Switch it on in the settings; the Logon audit subcategory must also audit." }];
        }
        // Each list is filtered by one exact ChangeKind, so a record is counted in at most one of
        // the three totals.
        var logons = recs.Where(r => r.Kind == ChangeKind.LogonSuccess).ToList();
        var failed = recs.Where(r => r.Kind == ChangeKind.LogonFailed).ToList();
        var special = recs.Where(r => r.Kind == ChangeKind.SpecialPrivileges).ToList();
        return
        [
            new ReportTable
            {
                Title = "Totals",
                Columns = ["Successful logons", "Failed logons", "Special-privilege logons"],
                Rows = [[logons.Count.ToString(), failed.Count.ToString(), special.Count.ToString()]],
            },
            TopEvents("Accounts with the most failed logons", "Account", failed.GroupBy(r => r.Target)),
            TopEvents("Sources of failed logons", "Source", failed.GroupBy(r => r.Detail.Contains("from ") ? r.Detail[(r.Detail.IndexOf("from ", StringComparison.Ordinal) + 5)..] : "unknown")),
            TopEvents("Accounts with special-privilege logons", "Account", special.GroupBy(r => r.Target)),
        ];
    }

    /// <summary>
    /// Same ranking as Top (at most 20 groups, latest time per group) with an "Events" count column
    /// in place of "Lockouts".
    /// </summary>
    private static ReportTable TopEvents(string title, string first, IEnumerable<IGrouping<string, ChangeRecord>> groups)
    {
        var t = new ReportTable { Title = title, Columns = [first, "Events", "Last seen (UTC)"] };
        t.Rows = groups.OrderByDescending(g => g.Count()).Take(20).Select(g => new[] { g.Key, g.Count().ToString(), g.Max(r => r.TimeUtc).ToString("yyyy-MM-dd HH:mm") }).ToList();
        return t;
    }

    public static ReportTable Coverage(ReportContext c)
    {
        var t = new ReportTable { Title = "Data coverage", Columns = ["Domain controller", "Events in period", "Last collected (UTC)", "Status"] };
        // One row per configured DC in configured order. Records, gaps or bookmarks for a DC not
        // in ConfiguredDcs never appear here.
        t.Rows = c.ConfiguredDcs.Select(dc =>
        {
            var bm = c.Bookmarks.FirstOrDefault(x => x.Dc.Equals(dc, StringComparison.OrdinalIgnoreCase));
            // Counts every stored record kind in the same inclusive window, logons included, so
            // the number can exceed the rows of the report's own tables.
            var n = c.Records.Count(r => r.Dc.Equals(dc, StringComparison.OrdinalIgnoreCase) && r.TimeUtc >= c.FromUtc && r.TimeUtc <= c.ToUtc);
            var gaps = c.Gaps.Count(g => g.Dc.Equals(dc, StringComparison.OrdinalIgnoreCase) && g.ToUtc >= c.FromUtc && g.FromUtc <= c.ToUtc);
            // Status precedence is: never collected, then a failed last attempt, then gaps in the
            // period, then collected. Gaps use the same overlap rule as Warnings.
            var st = bm?.LastOkUtc is null
                ? "never collected"
                : bm.LastError.Length > 0
                    ? "last attempt failed"
                    : gaps > 0 ? $"{gaps} gap(s) in this period" : "collected";
            // The last-collected cell shows "-" when there is no bookmark or no successful read.
            return new[] { dc, n.ToString(), bm?.LastOkUtc?.ToString("yyyy-MM-dd HH:mm") ?? "-", st };
        }).ToList();
        t.Note = "Events in period counts what is stored. A domain controller that shows 0 may have had no auditable changes, or may not be auditing: see the audit policy check.";
        return t;
    }
}
