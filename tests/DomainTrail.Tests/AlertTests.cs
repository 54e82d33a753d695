/*
 * Tests the alert path. AlertEngine.Evaluate turns change records and history gaps into alerts
 * according to the AlertSettings rule switches, and BurstAlert groups lockouts. AlertDispatcher
 * then delivers the alerts to the tray and, in the paid edition, to Teams, Slack and mail. Its
 * HTTP and mail senders here only record what they are given. An AlertHistory file makes a
 * repeated alert key deliver once until its claim lapses. Every time is an offset from CliRun.Now,
 * so the expected titles and keys are fixed.
 */
using DomainTrail.Core.Alerts;
using DomainTrail.Core.Config;
using DomainTrail.Core.Licensing;
using DomainTrail.Core.Model;

namespace DomainTrail.Tests;

public class AlertTests
{
    private static readonly DateTime Now = CliRun.Now;

    /// <summary>
    /// RecordId comes from the time's ticks, so records at different times get different ids.
    /// Target and group are fixed, which keeps the expected titles predictable.
    /// </summary>
    private static ChangeRecord Record(ChangeKind kind, DateTime time, string detail = "", string dn = "", bool privileged = false)
        => new() { Kind = kind, TimeUtc = time, Dc = "dc01", RecordId = time.Ticks, Target = "ann", Group = "Domain Admins", Detail = detail, Dn = dn, Privileged = privileged };

    /// <summary>
    /// Each offset in seconds becomes a lockout at Now plus that offset, with source "WS-" plus
    /// offset % 2. For the offsets used here, even gives WS-0 and odd gives WS-1.
    /// </summary>
    private static List<ChangeRecord> Lockouts(params int[] seconds)
        => seconds.Select(s => Record(ChangeKind.UserLockedOut, Now.AddSeconds(s), "from WS-" + (s % 2))).ToList();

    [Fact]
    public void Each_rule_raises_its_alert()
    {
        // The list holds a blank entry and a lower-case OU. The test expects only the user under
        // OU=Admins to match, so the blank entry must match nothing and the comparison must ignore
        // case.
        var s = new AlertSettings { PrivilegedOus = ["", "ou=Admins"] };
        // Six records, one alert per rule. Only the privileged add counts as a group change. Only
        // the user-class object under OU=Admins counts: the OU=Staff user and the group object
        // under OU=Admins do not.
        var records = new List<ChangeRecord>
        {
            Record(ChangeKind.GroupMemberAdded, Now, privileged: true),
            Record(ChangeKind.GroupMemberAdded, Now.AddSeconds(1)),
            Record(ChangeKind.DirectoryObjectCreated, Now, "class: user", "CN=svc,OU=Admins,DC=corp"),
            Record(ChangeKind.DirectoryObjectCreated, Now, "class: user", "CN=ann,OU=Staff,DC=corp"),
            Record(ChangeKind.DirectoryObjectCreated, Now, "class: group", "CN=grp,OU=Admins,DC=corp"),
            Record(ChangeKind.AuditLogCleared, Now),
        };
        var gap = new HistoryGap { Dc = "dc01", Kind = GapKind.LogWrapped, FromUtc = Now.AddDays(-1), DetectedUtc = Now };

        var alerts = AlertEngine.Evaluate(records, [gap], s);
        // The expected order is group change, privileged OU, log cleared, then the gap.
        Assert.Equal([AlertRule.PrivilegedGroupChange, AlertRule.UserCreatedInPrivilegedOu, AlertRule.AuditLogCleared, AlertRule.AuditGap],
            alerts.Select(a => a.Rule));
        Assert.Equal("ann was added to Domain Admins", alerts[0].Title);
        Assert.Equal("A user was created in a privileged OU: svc", alerts[1].Title);
        // A gap key joins the DC, the gap kind and the round-trip start time with "|".
        Assert.Equal($"gap:dc01|LogWrapped|{gap.FromUtc:O}", alerts[3].Key);

        // With all four rules switched off, records that would match still raise nothing.
        Assert.Empty(AlertEngine.Evaluate(records, [gap], new AlertSettings
        {
            RulePrivilegedGroupChange = false, RuleAuditLogCleared = false, RuleAuditGap = false, PrivilegedOus = ["OU=Admins"],
            RuleUserCreatedInPrivilegedOu = false,
        }));
        // Default settings are expected to name no privileged OU, so that rule stays silent.
        Assert.DoesNotContain(AlertEngine.Evaluate(records, [], new AlertSettings()), a => a.Rule == AlertRule.UserCreatedInPrivilegedOu);
    }

    [Fact]
    public void Lockout_burst_needs_the_count_within_the_window_and_keys_by_half_hour()
    {
        var s = new AlertSettings { LockoutBurstCount = 3, LockoutBurstMinutes = 1 };
        // No three of these lockouts fall within 60 seconds, so three in one minute is never
        // reached.
        Assert.Null(AlertEngine.BurstAlert(Lockouts(0, 40, 100, 160), s));

        // The offsets 0, 20, 40 and 51 lie within 51 seconds, giving 4 accounts. The offsets -900
        // and 200 fall outside. Sources: three from even offsets (WS-0) and one from 51 (WS-1).
        var burst = AlertEngine.BurstAlert(Lockouts(-900, 0, 20, 40, 51, 200), s)!;
        Assert.Equal("4 accounts were locked out within 1 minutes", burst.Title);
        Assert.Contains("Top sources: WS-0 (3), WS-1 (1).", burst.Body);
        // The key is the start of the half hour holding the burst. Now itself lies on the hour.
        Assert.Equal("burst:" + new DateTime(2026, 3, 11, 12, 0, 0, DateTimeKind.Utc).ToString("O"), burst.Key);
        // 1500 s is 25 minutes later, still in the same half hour, so the key is the same. 1800 s
        // starts the next half hour, so the key differs.
        Assert.Equal(burst.Key, AlertEngine.BurstAlert(Lockouts(1500, 1510, 1520), s)!.Key);
        Assert.NotEqual(burst.Key, AlertEngine.BurstAlert(Lockouts(1800, 1810, 1820), s)!.Key);

        var context = Lockouts(0, 10, 20);
        // Only the third lockout is evaluated, yet a burst is raised because the context list
        // supplies the two earlier ones.
        Assert.Contains(AlertEngine.Evaluate([context[2]], [], s, context), a => a.Rule == AlertRule.LockoutBurst);
    }

    /// <summary>
    /// Records every URL posted to and answers with the given status, or with a faulted task when a
    /// failure is given.
    /// </summary>
    private sealed class FakeHttp(int status = 200, Exception? failure = null) : IHttpPoster
    {
        public List<string> Urls { get; } = new();

        public Task<int> PostJsonAsync(string url, string json, CancellationToken ct)
        {
            Urls.Add(url);
            return failure is null ? Task.FromResult(status) : Task.FromException<int>(failure);
        }
    }

    /// <summary>
    /// Records each mail subject and always completes at once.
    /// </summary>
    private sealed class FakeMail : IMailSender
    {
        public List<string> Subjects { get; } = new();

        public Task SendAsync(SmtpSettings smtp, string? password, string subject, string body, CancellationToken ct)
        {
            Subjects.Add(subject);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Switches on all three outside channels and gives an SMTP host, sender and recipient so mail
    /// can be sent.
    /// </summary>
    private static AlertSettings AllChannels() => new()
    {
        Teams = true, Slack = true, Email = true,
        Smtp = new SmtpSettings { Host = "mail.corp.example", From = "dt@corp.example", To = ["it@corp.example"] },
    };

    private static Alert Alert(Severity severity, string key) => new() { Severity = severity, Key = key, Title = "t" };

    /// <summary>
    /// The Teams address is https, but the Slack address is plain http, which the paid test expects
    /// to be refused. Any other key has no secret.
    /// </summary>
    private static string? Secret(string key) => key switch
    {
        AlertSettings.TeamsKey => "https://teams.example/hook",
        AlertSettings.SlackKey => "http://slack.example/hook",
        _ => null,
    };

    [Fact]
    public async Task The_free_edition_delivers_to_the_tray_only_and_paid_to_every_channel()
    {
        var http = new FakeHttp();
        var mail = new FakeMail();
        var tray = new List<Alert>();
        // The free edition yields only a tray result and posts nothing, even with every channel
        // switched on.
        var free = await new AlertDispatcher(http, mail).DeliverAsync([Alert(Severity.High, "a")], AllChannels(), false, Secret, tray.Add, Now);
        Assert.Equal([AlertChannel.Tray], free.Select(r => r.Channel));
        Assert.Empty(http.Urls);

        // The Medium alert "low" reaches neither the tray nor mail. The test expects results and
        // deliveries only for the Critical alert.
        var paid = await new AlertDispatcher(http, mail).DeliverAsync(
            [Alert(Severity.Critical, "b"), Alert(Severity.Medium, "low")], AllChannels(), true, Secret, tray.Add, Now);
        Assert.Equal([AlertChannel.Tray, AlertChannel.Teams, AlertChannel.Slack, AlertChannel.Email], paid.Select(r => r.Channel));
        Assert.Equal(["https://teams.example/hook"], http.Urls);
        // Slack fails without any post, because its saved address is not https.
        Assert.False(paid.Single(r => r.Channel == AlertChannel.Slack).Ok);
        Assert.Equal("Slack webhook: no valid https address is saved.", paid.Single(r => r.Channel == AlertChannel.Slack).Error);
        Assert.Equal(["[DomainTrail] Critical: t"], mail.Subjects);
        Assert.Equal(["a", "b"], tray.Select(a => a.Key));
    }

    [Fact]
    public async Task A_failing_channel_is_a_result_and_history_claims_each_alert_once()
    {
        var s = new AlertSettings { Teams = true };
        // An exception from the poster becomes a failed result naming the exception type; it is
        // not thrown.
        var failing = await new AlertDispatcher(new FakeHttp(failure: new HttpRequestException("down")), new FakeMail())
            .DeliverAsync([Alert(Severity.High, "x")], s, true, Secret, null, Now);
        Assert.Equal("Teams could not be reached (HttpRequestException).", failing.Single(r => !r.Ok).Error);
        // A non-success HTTP status becomes a failed result carrying that status.
        var refused = await new AlertDispatcher(new FakeHttp(500), new FakeMail())
            .DeliverAsync([Alert(Severity.High, "y")], s, true, Secret, null, Now);
        Assert.Equal("Teams answered HTTP 500.", refused.Single(r => !r.Ok).Error);
        Assert.False(AlertDispatcher.IsAcceptableWebhookUrl("ftp://teams.example/hook"));

        var file = Path.Combine(Path.GetTempPath(), "dt-alerts-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            // History is kept in a unique temp file, so runs never share claims.
            var history = new AlertHistory(file);
            var dispatcher = new AlertDispatcher(new FakeHttp(), new FakeMail(), history);
            Assert.Single(await dispatcher.DeliverAsync([Alert(Severity.High, "k")], new AlertSettings(), false, Secret, null, Now));
            // The same key 13 days later delivers nothing. Claiming it again after 14 days and a
            // minute succeeds, so a claim lapses somewhere in between.
            Assert.Empty(await dispatcher.DeliverAsync([Alert(Severity.High, "k")], new AlertSettings(), false, Secret, null, Now.AddDays(13)));
            Assert.True(history.TryClaim("k", Now.AddDays(14).AddMinutes(1)));
        }
        finally
        {
            // Removes the history file even when an assertion fails.
            File.Delete(file);
        }
    }
}
