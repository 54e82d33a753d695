using DomainTrail.Core.Model;
using DomainTrail.Core.Store;

namespace DomainTrail.Core.Collector;

/// <summary>
/// The "no history" rule, enforced here: when the Security log no longer contains what was asked
/// for, the collector says so, instead of the console quietly showing an empty page.
/// </summary>
public static class GapDetector
{
    /// <summary>A record time within a few minutes of the requested start is the normal case.</summary>
    public static readonly TimeSpan WindowTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Compares what the log holds now with the bookmark and the requested start. Returns the
    /// gap, or null when there is none.
    /// </summary>
    public static HistoryGap? Detect(string dc, DcBookmark previous, LogInfo info,
                                     DateTime requestedSinceUtc, DateTime nowUtc)
    {
        // An unavailable or empty log gives nothing to compare, so no gap is reported.
        if (!info.Available || info.RecordCount <= 0) return null;

        if (previous.LastRecordId > 0)
        {
            // A newest record below the bookmark means it is no longer the same log.
            var from = previous.LastEventUtc ?? previous.LastOkUtc ?? requestedSinceUtc;
            if (info.NewestRecordId > 0 && info.NewestRecordId < previous.LastRecordId)
                return new HistoryGap
                {
                    Dc = dc, Kind = GapKind.LogCleared, FromUtc = from, ToUtc = nowUtc, DetectedUtc = nowUtc,
                    Text = "The Security log on this domain controller now has lower record numbers than before: " +
                           "it was cleared or replaced. Changes made since the last collection may be missing.",
                };

            // The oldest surviving record moved past the bookmark: the log wrapped before we
            // could read it.
            if (info.OldestRecordId > previous.LastRecordId + 1)
            {
                // Example: bookmark 1000 and oldest surviving 1251 mean records 1001 to 1250, 250
                // in all, were lost.
                var missing = info.OldestRecordId - previous.LastRecordId - 1;
                // The gap ends at the oldest surviving event, or at now when that time is unknown.
                return new HistoryGap
                {
                    Dc = dc, Kind = GapKind.LogWrapped, FromUtc = from, ToUtc = info.OldestEventUtc ?? nowUtc,
                    DetectedUtc = nowUtc,
                    Text = $"The Security log wrapped: {missing} records were overwritten before they were collected. " +
                           "Changes in this period are missing. Make the Security log larger (at least 1 GB on a domain " +
                           "controller) or collect more often.",
                };
            }
            return null;
        }

        // First collection and the log itself starts later than asked.
        if (info.OldestEventUtc is { } oldest && oldest - requestedSinceUtc > WindowTolerance)
            return new HistoryGap
            {
                Dc = dc, Kind = GapKind.WindowShorterThanRequested,
                FromUtc = requestedSinceUtc, ToUtc = oldest, DetectedUtc = nowUtc,
                Text = $"The Security log on this domain controller only goes back to {oldest:yyyy-MM-dd HH:mm} UTC, later than the {requestedSinceUtc:yyyy-MM-dd HH:mm} UTC that was asked for. Nothing is known about the time before.",
            };

        return null;
    }
}
