/*
 * Exercises the file-backed stores against a temporary folder made for each test instance and
 * removed in Dispose. It covers EventStore for records, gaps and bookmarks, SettingsStore and
 * CredentialStore for configuration, and the edition and DC plan limits. The EventStore assertions
 * run in sequence on one store, so each count depends on the calls before it.
 */
using DomainTrail.Core.Config;
using DomainTrail.Core.Licensing;
using DomainTrail.Core.Model;
using DomainTrail.Core.Store;
using SOLMEVIO.Tools;

namespace DomainTrail.Tests;

public class StoreAndConfigTests : IDisposable
{
    private static readonly DateTime Now = CliRun.Now;
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("dt-store-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private static ChangeRecord Record(long id, DateTime time, string dc = "dc01") => new() { RecordId = id, TimeUtc = time, Dc = dc };

    [Fact]
    public void Event_store_dedupes_bounds_purges_and_keeps_gaps_and_bookmarks()
    {
        var store = new EventStore(_folder);
        // Record 3 is nine days old and the cutoff is seven days back, so only records 1 and 2 are
        // stored and returned.
        Assert.Equal([1L, 2L], store.AppendNew([Record(1, Now.AddDays(-1)), Record(2, Now), Record(3, Now.AddDays(-9))], Now.AddDays(-7)).Select(r => r.RecordId));
        // With no cutoff, record 3 is stored and the repeat of 1 on dc01 is skipped. Record 1 on
        // dc02 is new because duplicates are judged per controller, bringing the total to 4.
        Assert.Equal([3L], store.AppendNew([Record(1, Now.AddDays(-1)), Record(1, Now.AddDays(-1), "dc02"), Record(3, Now.AddDays(-9))], null)
            .Where(r => r.Dc == "dc01").Select(r => r.RecordId));
        Assert.Equal(4, store.Count());
        // Both ends of the range are inclusive, since record 1 sits exactly at the start and
        // record 2 exactly at the end.
        Assert.Equal([1L, 2L], store.Query(Now.AddDays(-1), Now).Where(r => r.Dc == "dc01").Select(r => r.RecordId));
        // Keeping seven days drops only the nine-day-old record 3.
        store.Purge(7, Now);
        Assert.Equal(3, store.Count());

        var gap = new HistoryGap { Dc = "dc01", Kind = GapKind.LogWrapped, FromUtc = Now.AddDays(-2), ToUtc = Now.AddDays(-1) };
        Assert.True(store.AddGap(gap));
        // A gap with the same controller, kind and start is a duplicate whatever its text or end,
        // while a different kind counts as a new gap.
        Assert.False(store.AddGap(new HistoryGap { Dc = "dc01", Kind = GapKind.LogWrapped, FromUtc = gap.FromUtc, Text = "again" }));
        Assert.True(store.AddGap(new HistoryGap { Dc = "dc01", Kind = GapKind.LogCleared, FromUtc = gap.FromUtc }));
        // The wrapped gap ends exactly one day back, so a range starting there includes it and a
        // range starting 23 hours back does not.
        Assert.Single(store.GapsBetween(Now.AddDays(-1), Now), g => g.Kind == GapKind.LogWrapped);
        Assert.DoesNotContain(store.GapsBetween(Now.AddHours(-23), Now), g => g.Kind == GapKind.LogWrapped);

        // Bookmarks are keyed by controller name without regard to case, so the second save
        // replaces the first.
        store.SaveBookmark(new DcBookmark { Dc = "DC01.corp", LastRecordId = 7 });
        store.SaveBookmark(new DcBookmark { Dc = "dc01.CORP", LastRecordId = 9 });
        Assert.Equal(9, Assert.Single(store.LoadBookmarks()).LastRecordId);
        // An unknown controller gives an empty bookmark with LastRecordId 0, not null.
        Assert.Equal(0, store.GetBookmark("dc02").LastRecordId);
    }

    [Fact]
    public void Settings_and_credentials_survive_a_round_trip_and_damage()
    {
        var settingsPath = Path.Combine(_folder, "settings.json");
        // Unparsable settings load as defaults, and the bad file is moved aside to .damaged,
        // leaving no settings.json behind.
        File.WriteAllText(settingsPath, "{ not json");
        Assert.Empty(SettingsStore.Load(settingsPath).Dcs);
        Assert.Equal("{ not json", File.ReadAllText(settingsPath + ".damaged"));
        Assert.False(File.Exists(settingsPath));

        var credentials = Path.Combine(_folder, "credentials.dat");
        // Keys match without regard to case, and the secret never appears as plain text in the
        // file.
        CredentialStore.Set("dc:1", "pa ss", credentials);
        CredentialStore.Set("DC:2", "other", credentials);
        Assert.Equal("pa ss", CredentialStore.TryGet("DC:1", out _, credentials));
        Assert.DoesNotContain("pa ss", File.ReadAllText(credentials));
        CredentialStore.Remove("dc:2", credentials);
        Assert.Null(CredentialStore.TryGet("dc:2", out var missing, credentials));
        Assert.StartsWith("No secret is stored", missing);

        var bytes = File.ReadAllBytes(credentials);
        // Flipping one bit makes the stored secrets unreadable, and TryGet reports that through
        // its message rather than returning a wrong value.
        bytes[20] ^= 1;
        File.WriteAllBytes(credentials, bytes);
        Assert.Null(CredentialStore.TryGet("dc:1", out var unreadable, credentials));
        Assert.StartsWith("The stored secrets could not be read", unreadable);
    }

    [Fact]
    public void Edition_and_plan_limits()
    {
        // The free edition gets 7 days whatever is asked. The paid edition gets 7 for 0, is capped
        // at 3650, and otherwise keeps the request.
        Assert.Equal((7, 7, 3650, 365), (EditionPolicy.HistoryDays(false, 365), EditionPolicy.HistoryDays(true, 0),
            EditionPolicy.HistoryDays(true, 5000), EditionPolicy.HistoryDays(true, 365)));
        Assert.False(EditionPolicy.CanExportCsvOrPdf(false));
        Assert.True(EditionPolicy.CanDeliver(AlertChannel.Tray, false));
        Assert.False(EditionPolicy.CanDeliver(AlertChannel.Email, false));

        // LimitFor reads the plan text. A number is taken as is, 0 gives 5, " Unlimited " gives
        // null, and the free tier also gives null.
        Assert.Null(DcPlan.LimitFor(AppLicenseTier.Free, "3"));
        Assert.Equal((12, 5, (int?)null), (DcPlan.LimitFor(AppLicenseTier.Plan, "12"), DcPlan.LimitFor(AppLicenseTier.Plan, "0"),
            DcPlan.LimitFor(AppLicenseTier.Plan, " Unlimited ")));
        Assert.Null(DcPlan.Problem(5, 5));
        Assert.StartsWith("Your plan covers up to 5 domain controllers and 6 are listed.", DcPlan.Problem(5, 6));
    }
}
