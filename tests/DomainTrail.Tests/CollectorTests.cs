/*
 * Tests CollectionEngine with an in-memory Security log and an EventStore in a temporary folder.
 * Runs share state only through that store, so tests can check bookmarks, the per-run cap, cleared
 * logs, failing DCs and retention across runs. They also test GapDetector directly.
 */
using DomainTrail.Core.Collector;
using DomainTrail.Core.Config;
using DomainTrail.Core.Model;
using DomainTrail.Core.Store;

namespace DomainTrail.Tests;

public class CollectorTests : IDisposable
{
    private static readonly DateTime Now = CliRun.Now;
    private readonly string _folder = Directory.CreateTempSubdirectory("dt-store-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>A Security log in memory: what Read is asked for is answered as EventLogSource does.</summary>
    private sealed class FakeLog : IEventSource
    {
        public List<RawEvent> Events { get; } = new();
        public Exception? Failure { get; set; }
        public long? AfterAsked { get; private set; }

        public void Add(long recordId, DateTime timeUtc, int eventId = 4720)
            => Events.Add(new RawEvent(recordId, timeUtc, StubDcs.Event(eventId, recordId, timeUtc, ("TargetUserName", "u" + recordId))));

        /// <summary>
        /// Throws Failure when one is set; otherwise reports the lowest record id, the event count
        /// and the oldest time.
        /// </summary>
        public LogInfo GetLogInfo(DcConfig dc, string? password)
            => Failure is { } f ? throw f
               : new LogInfo(true, Events.Min(e => e.RecordId), Events.Count, Events.Min(e => e.TimeUtc));

        public IEnumerable<RawEvent> Read(DcConfig dc, string? password, long afterRecordId, DateTime sinceUtc,
                                          IReadOnlyList<int> eventIds, CancellationToken ct)
        {
            AfterAsked = afterRecordId;
            return Events.Where(e => e.RecordId > afterRecordId && e.TimeUtc >= sinceUtc).OrderBy(e => e.RecordId);
        }
    }

    private static AppSettings Settings(int retentionDays = 365)
    {
        var s = new AppSettings { RetentionDays = retentionDays };
        s.Dcs.Add(new DcConfig { Name = "dc01" });
        return s;
    }

    /// <summary>
    /// A new engine per call with a fixed clock and no password, over the same folder.
    /// </summary>
    private CollectionResult Run(FakeLog log, DateTime now, bool paid = false, AppSettings? settings = null)
        => new CollectionEngine(log, new EventStore(_folder), () => now).Run(settings ?? Settings(), paid, _ => null);

    [Fact]
    public void Bookmark_moves_on_and_a_rerun_adds_nothing()
    {
        var log = new FakeLog();
        // Ids 100 to 104 lie 1 to 5 hours back. The bookmark is read back as "DC01" although the
        // DC is named dc01, so lookup is expected to ignore case.
        for (var id = 100; id < 105; id++) log.Add(id, Now.AddHours(-id + 99));
        Assert.Equal(5, Run(log, Now).Added);
        Assert.Equal(104, new EventStore(_folder).GetBookmark("DC01").LastRecordId);

        // The rerun starts after 104 and adds nothing, with no new gap.
        var again = Run(log, Now.AddMinutes(15));
        Assert.Equal(104, log.AfterAsked);
        Assert.Equal(0, again.Added);
        Assert.Empty(again.NewGaps);
    }

    [Fact]
    public void The_per_run_cap_keeps_the_bookmark_behind()
    {
        var log = new FakeLog();
        // Ids start at 1, so stopping at the cap leaves the bookmark at exactly the cap id.
        for (var id = 1; id <= CollectionEngine.MaxEventsPerDcPerRun + 5; id++) log.Add(id, Now.AddHours(-1), 4740);
        var run = Assert.Single(Run(log, Now).Dcs);
        Assert.True(run.Capped);
        Assert.Equal(CollectionEngine.MaxEventsPerDcPerRun, run.EventsRead);
        Assert.Equal(CollectionEngine.MaxEventsPerDcPerRun, new EventStore(_folder).GetBookmark("dc01").LastRecordId);
    }

    [Fact]
    public void A_cleared_log_resets_the_bookmark_and_records_the_gap()
    {
        var log = new FakeLog();
        for (var id = 500; id < 503; id++) log.Add(id, Now.AddHours(-3));
        Run(log, Now);

        // The new log has ids 1 and 2, below the stored bookmark of 502, so the engine must read
        // from 0.
        log.Events.Clear();
        log.Add(1, Now.AddMinutes(5), 1102);
        log.Add(2, Now.AddMinutes(6));
        var result = Run(log, Now.AddMinutes(10));
        Assert.Equal(0, log.AfterAsked);
        // The 1102 marker's gap has the same identity (DC, kind, start) as the detector's, so it is stored once.
        var gap = Assert.Single(result.NewGaps);
        Assert.Equal((GapKind.LogCleared, Now.AddHours(-3)), (gap.Kind, gap.FromUtc));
        Assert.Contains("lower record numbers", gap.Text);
        // Both new events are stored, the 1102 marker included.
        Assert.Equal(2, result.Added);
        Assert.Equal(2, new EventStore(_folder).GetBookmark("dc01").LastRecordId);
    }

    [Fact]
    public void A_failing_domain_controller_is_a_result_with_its_error()
    {
        // Access denial becomes an "Access denied." result. The bookmark keeps the error and the
        // attempt time but no success time.
        var log = new FakeLog { Failure = new UnauthorizedAccessException("no") };
        var run = Assert.Single(Run(log, Now).Dcs);
        Assert.False(run.Ok);
        Assert.StartsWith("Access denied.", run.Error);
        var bookmark = new EventStore(_folder).GetBookmark("dc01");
        Assert.Equal((run.Error, (DateTime?)Now, (DateTime?)null), (bookmark.LastError, bookmark.LastAttemptUtc, bookmark.LastOkUtc));
    }

    [Fact]
    public void The_edition_sets_the_history_window()
    {
        // Events are 20 and 2 days old, with 30 days of retention and 60 days asked on the first
        // collect. The free edition stores only the 2-day event; the paid edition stores both.
        // Fifteen days later the older event is 35 days old, past retention, so 1 remains.
        var log = new FakeLog();
        log.Add(1, Now.AddDays(-20));
        log.Add(2, Now.AddDays(-2));
        var settings = Settings(30);
        settings.FirstCollectDays = 60;

        Assert.Equal(1, Run(log, Now, paid: false, settings).Added);
        new EventStore(_folder).Clear();
        Assert.Equal(2, Run(log, Now, paid: true, settings).Added);
        Run(log, Now.AddDays(15), paid: true, settings);
        Assert.Equal(1, new EventStore(_folder).Count());
    }

    [Fact]
    public void Gap_detector_names_each_kind_of_gap()
    {
        // The bookmark is at record 1000, with its last event 5 hours back.
        var bookmark = new DcBookmark { Dc = "dc01", LastRecordId = 1000, LastEventUtc = Now.AddHours(-5) };
        // The log spans ids 900 to 1099, which include 1001, so nothing was missed.
        Assert.Null(GapDetector.Detect("dc01", bookmark, new LogInfo(true, 900, 200, Now.AddDays(-3)), Now.AddDays(-7), Now));

        // The oldest id is 1, below the bookmark, so the log was cleared, from the last event to
        // now.
        var cleared = GapDetector.Detect("dc01", bookmark, new LogInfo(true, 1, 50, Now.AddHours(-1)), Now.AddDays(-7), Now)!;
        Assert.Equal((GapKind.LogCleared, Now.AddHours(-5), Now), (cleared.Kind, cleared.FromUtc, cleared.ToUtc));

        // The oldest id is 1251, so records 1001 to 1250 (250 of them) were lost. The gap ends at
        // the oldest event kept.
        var wrapped = GapDetector.Detect("dc01", bookmark, new LogInfo(true, 1251, 100, Now.AddHours(-2)), Now.AddDays(-7), Now)!;
        Assert.Equal((GapKind.LogWrapped, Now.AddHours(-2)), (wrapped.Kind, wrapped.ToUtc));
        Assert.Contains("250 records were overwritten", wrapped.Text);

        var first = new DcBookmark { Dc = "dc01" };
        // A first run asks for 7 days, but the log only goes back 2 days, so the gap spans from
        // the requested start to the oldest event.
        var shorter = GapDetector.Detect("dc01", first, new LogInfo(true, 1, 10, Now.AddDays(-2)), Now.AddDays(-7), Now)!;
        Assert.Equal((GapKind.WindowShorterThanRequested, Now.AddDays(-7), Now.AddDays(-2)), (shorter.Kind, shorter.FromUtc, shorter.ToUtc));
        // A shortfall of 4 minutes is not treated as a gap.
        Assert.Null(GapDetector.Detect("dc01", first, new LogInfo(true, 1, 10, Now.AddDays(-7).AddMinutes(4)), Now.AddDays(-7), Now));
    }
}
