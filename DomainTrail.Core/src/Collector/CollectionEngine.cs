using System.Diagnostics.Eventing.Reader;
using DomainTrail.Core.Config;
using DomainTrail.Core.Licensing;
using DomainTrail.Core.Model;
using DomainTrail.Core.Parsing;
using DomainTrail.Core.Store;
using Serilog;

namespace DomainTrail.Core.Collector;

/// <summary>One raw event: its record id (for the bookmark), when it was created (UTC), and its XML.</summary>
public sealed record RawEvent(long RecordId, DateTime TimeUtc, string Xml);

/// <summary>
/// NewestRecordId assumes numbers run without holes from OldestRecordId: oldest 500 and count 100
/// give 599.
/// </summary>
public sealed record LogInfo(bool Available, long OldestRecordId, long RecordCount, DateTime? OldestEventUtc)
{
    /// <summary>0 when the log is empty.</summary>
    public long NewestRecordId => RecordCount > 0 ? OldestRecordId + RecordCount - 1 : 0;
}

public sealed class DcRunResult
{
    public string Dc { get; set; } = "";
    public int EventsRead { get; set; }
    public int Added { get; set; }

    /// <summary>Empty when the DC was read.</summary>
    public string Error { get; set; } = "";
    public bool Ok => Error.Length == 0;

    /// <summary>True when the per-run cap was reached before the log was exhausted. The bookmark
    /// stays behind, so the next collection continues where this one stopped.</summary>
    public bool Capped { get; set; }
}

public sealed class CollectionResult
{
    public List<DcRunResult> Dcs { get; } = new();
    public List<ChangeRecord> NewRecords { get; } = new();
    public List<HistoryGap> NewGaps { get; } = new();
    public int Added => NewRecords.Count;
}

/// <summary>
/// Pulls new events from every configured domain controller, parses them, deduplicates them per
/// DC, records any gaps, and purges dates outside the retention window.
/// </summary>
public sealed class CollectionEngine
{
    /// <summary>Most raw events read from one DC in one run. What is not read is not lost,
    /// because the bookmark stops at the last record actually read and the next run starts
    /// from there.</summary>
    public const int MaxEventsPerDcPerRun = 100_000;

    private readonly IEventSource _source;
    private readonly EventStore _store;
    private readonly Func<DateTime> _now;

    public CollectionEngine(IEventSource source, EventStore store, Func<DateTime>? clock = null)
    {
        _source = source;
        _store = store;
        _now = clock ?? (() => DateTime.UtcNow);
    }

    public CollectionResult Run(AppSettings settings, bool paid, Func<DcConfig, string?> passwordFor,
                                CancellationToken ct = default)
    {
        var result = new CollectionResult();
        // The clock is read once, so every DC in a run shares the same now and cutoff.
        var now = _now();
        var historyDays = EditionPolicy.HistoryDays(paid, settings.RetentionDays);
        var cutoff = now.AddDays(-historyDays);
        var options = new ParserOptions
        {
            IncludeLogons = settings.IncludeLogons,
            ExtraPrivilegedGroups = settings.ExtraPrivilegedGroups,
        };
        var ids = EventXmlParser.EventIdsToCollect(settings.IncludeLogons);

        foreach (var dc in settings.Dcs)
        {
            ct.ThrowIfCancellationRequested();
            // Blank names are skipped and get no entry in the result.
            if (string.IsNullOrWhiteSpace(dc.Name)) continue;
            result.Dcs.Add(CollectOne(dc, passwordFor(dc), settings, now, cutoff, options, ids,
                                      result, ct));
        }

        // Runs even when some DCs failed, with the same window that was used as notBefore for each
        // DC.
        _store.Purge(historyDays, now);
        return result;
    }

    private DcRunResult CollectOne(DcConfig dc, string? password, AppSettings settings, DateTime now,
                                   DateTime notBefore, ParserOptions options, IReadOnlyList<int> ids,
                                   CollectionResult result, CancellationToken ct)
    {
        var run = new DcRunResult { Dc = dc.Name };
        var bm = _store.GetBookmark(dc.Name);
        bm.LastAttemptUtc = now;

        try
        {
            // Keeps the look-back between 1 day and about ten years, whatever the settings hold.
            var firstDays = Math.Clamp(settings.FirstCollectDays, 1, 3650);
            // The first run has no bookmark and asks for the configured window. Every later run
            // starts exactly where the previous one stopped.
            var since = bm.LastRecordId == 0 ? Max(now.AddDays(-firstDays), notBefore) : notBefore;
            var logInfo = _source.GetLogInfo(dc, password);

            var gap = GapDetector.Detect(dc.Name, bm, logInfo, since, now);
            if (gap is not null)
            {
                // Only gaps the store accepts as new are reported in this result.
                if (_store.AddGap(gap)) result.NewGaps.Add(gap);

                if (gap.Kind == GapKind.LogCleared)
                {
                    // Everything the bookmark pointed at is gone; re-read the window that is left.
                    var from = bm.LastOkUtc ?? bm.LastEventUtc;
                    // Bookmark 0 makes the read filter by time only. Starting one minute before
                    // the last success or event overlaps slightly with what was already stored.
                    bm.LastRecordId = 0;
                    since = from is { } f
                        ? Max(f.AddMinutes(-1), notBefore)
                        : Max(now.AddDays(-firstDays), notBefore);
                }
            }

            var raw = new List<ChangeRecord>();
            var newestId = bm.LastRecordId;
            foreach (var ev in _source.Read(dc, password, bm.LastRecordId, since, ids, ct))
            {
                run.EventsRead++;
                if (ev.RecordId > newestId) newestId = ev.RecordId;
                var rec = EventXmlParser.Parse(ev.Xml, options);
                if (rec is null) continue;
                rec.Dc = dc.Name;
                if (rec.RecordId == 0) rec.RecordId = ev.RecordId;
                raw.Add(rec);

                // The cap counts events read and is checked after the current one is kept, so that
                // event is part of this run.
                if (run.EventsRead >= MaxEventsPerDcPerRun)
                {
                    run.Capped = true;
                    break;
                }
            }

            // A cleared Security log is itself a gap. The clear marker is stored, not dropped.
            foreach (var cleared in raw.Where(p => p.Kind == ChangeKind.AuditLogCleared))
            {
                var clearedGap = new HistoryGap
                {
                    Dc = dc.Name,
                    Kind = GapKind.LogCleared,
                    FromUtc = bm.LastEventUtc ?? bm.LastOkUtc ?? cleared.TimeUtc,
                    ToUtc = cleared.TimeUtc,
                    DetectedUtc = now,
                    Text = "The Security log was cleared (event 1102). Changes made before the clear and not yet collected are gone.",
                };
                if (_store.AddGap(clearedGap)) result.NewGaps.Add(clearedGap);
            }

            // Dates older than the retention window are dropped here, so every number is computed
            // on the history actually kept.
            var fresh = _store.AppendNew(raw, notBefore);
            result.NewRecords.AddRange(fresh);
            run.Added = fresh.Count;

            // A capped run read only part of the log, so the bookmark must stay behind the newest
            // record actually read.
            var confirmedTo = run.Capped ? newestId : Math.Max(newestId, logInfo.Available ? logInfo.NewestRecordId : 0);
            // Never moves backwards, except after a clear, where it was reset to 0 above and so
            // can take the new log's lower numbers.
            bm.LastRecordId = Math.Max(bm.LastRecordId, confirmedTo);
            if (raw.Count > 0) bm.LastEventUtc = raw.Max(p => p.TimeUtc);
            bm.LastOkUtc = now;
            bm.LastError = "";
            bm.LastAdded = fresh.Count;
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves Run at once and skips SaveBookmark below, so the stored bookmark
            // stays as it was.
            throw;
        }
        catch (Exception ex)
        {
            run.Error = ErrorText(ex);
            bm.LastError = run.Error;
            Log.Warning("Could not read the Security log of {Dc}: {Reason}", dc.Name, run.Error);
        }

        // Also reached after a caught error, so LastAttemptUtc and LastError are stored for the
        // status panel.
        _store.SaveBookmark(bm);
        return run;
    }

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    /// <summary>A short, actionable line for the DC status panel instead of a stack trace.</summary>
    public static string ErrorText(Exception ex)
    {
        var text = ex switch
        {
            UnauthorizedAccessException => "Access denied. The account needs to be in the Event Log Readers group on the domain controller.",
            EventLogNotFoundException => "The Security log was not found.",
            EventLogException e when e.Message.Contains("RPC", StringComparison.OrdinalIgnoreCase)
                => "The domain controller could not be reached (RPC). Check the name, the network and the firewall rule \"Remote Event Log Management\".",
            _ => ex.Message,
        };
        text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Kept to one line of at most 240 characters plus "...".
        return text.Length > 240 ? text[..240] + "..." : text;
    }
}
