using Serilog;
using DomainTrail.Core.Accounts;
using DomainTrail.Core.Config;
using DomainTrail.Core.Licensing;
using DomainTrail.Core.Parsing;
using DomainTrail.Core.Store;

namespace DomainTrail.Core.Reporting;

/// <summary>
/// Builds a <see cref="ReportContext"/> from the store and settings, applying the edition's
/// report range.
/// </summary>
public static class ReportService
{
    public static ReportContext Context(AppSettings settings, EventStore store, bool paid, DateTime nowUtc, int days, string toolVersion, List<AdAccount>? accounts = null)
    {
        var maxDays = EditionPolicy.HistoryDays(paid, settings.RetentionDays);
        // The request is clamped to 1..3650 days, then cut to the edition's limit. For example, 90
        // days asked against a 30-day limit uses 30 and sets EditionNote.
        var asked = Math.Clamp(days, 1, 3650);
        var used = Math.Min(asked, maxDays);
        // The range always ends at nowUtc; Records and Gaps use the same bounds.
        var from = nowUtc.AddDays(-used);
        return new ReportContext
        {
            FromUtc = from,
            ToUtc = nowUtc,
            NowUtc = nowUtc,
            Domain = settings.Domain,
            ToolVersion = toolVersion,
            Records = store.Query(from, nowUtc),
            Gaps = store.GapsBetween(from, nowUtc),
            Bookmarks = store.LoadBookmarks(),
            ConfiguredDcs = settings.Dcs.Where(d => !string.IsNullOrWhiteSpace(d.Name)).Select(d => d.Name).ToList(),
            Accounts = accounts,
            StaleDays = settings.StaleDays,
            LogonsCollected = settings.IncludeLogons,
            EditionNote = used < asked ? $"Free edition: this report covers the last {used} days, not the {asked} asked for. {EditionPolicy.FreeNote}" : null
        };
    }

    /// <summary>
    /// Loads the account census from a reachable DC, or null when none answered. Never throws: the
    /// who-has-what sections simply omit themselves when the directory cannot be read. The password
    /// lookup is supplied by the caller.
    /// </summary>
    public static List<AdAccount>? LoadAccounts(AppSettings settings, IAccountSource source, Func<DcConfig, string> passwordFor)
    {
        // DCs are tried in settings order and blank names are skipped. The first one that answers
        // wins, and results are never merged.
        foreach (var dc in settings.Dcs.Where(d => !string.IsNullOrWhiteSpace(d.Name)))
        {
            try
            {
                return source.Load(dc, passwordFor(dc));
            }
            catch (Exception e)
            {
                // Only the exception type is logged, not its message.
                Log.Warning("Could not read the directory from {Dc} ({Type})", dc.Name, e.GetType().Name);
            }
        }
        // Null when no DC is named or every one failed.
        return null;
    }
}
