using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using DomainTrail.Core.Config;
using DomainTrail.Core.Model;
using DomainTrail.Core.Store;

namespace DomainTrail.Core.Collector;

/// <summary>
/// Reads the Security log of a domain controller with <see cref="EventLogSession"/>, over
/// Remote Event Log Management (RPC). Read only, needs Event Log Readers (not a privileged
/// group). The password of another account, when one is used, is only passed to the session.
/// </summary>
public sealed class EventLogSource : IEventSource
{
    public const string Channel = "Security";

    /// <summary>
    /// XPath query for the given event ids, after the given record id and not older than the given time.
    /// </summary>
    public static string BuildQuery(long afterRecordId, DateTime sinceUtc,
                                    IReadOnlyList<int> eventIds)
    {
        var ids = string.Join(" or ", eventIds.Select(i => "EventID=" + i.ToString(CultureInfo.InvariantCulture)));
        // Milliseconds are dropped, so the time bound can start up to a second early. The record
        // id bound still excludes what was read.
        var since = sinceUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.000'Z'", CultureInfo.InvariantCulture);
        return $"*[System[({ids}) and EventRecordID > {afterRecordId.ToString(CultureInfo.InvariantCulture)} and TimeCreated[@SystemTime>='{since}']]]";
    }

    /// <summary>
    /// Several smaller queries instead of one long one, a few ids each.
    /// Duplicates between the queries are removed later by RecordId per DC.
    /// </summary>
    public static List<string> BuildQueries(long afterRecordId, DateTime sinceUtc,
                                            IReadOnlyList<int> eventIds, int idsPerQuery = 10)
    {
        var list = new List<string>();
        // Example: 23 ids at 10 per query give queries of 10, 10 and 3 ids. No ids give no
        // queries, and idsPerQuery must be above zero for the loop to advance.
        for (var i = 0; i < eventIds.Count; i += idsPerQuery)
            list.Add(BuildQuery(afterRecordId, sinceUtc, eventIds.Skip(i).Take(idsPerQuery).ToList()));
        return list;
    }

    public static bool IsLocal(string dcName)
    {
        var n = dcName.Trim();
        return n.Length == 0 || n.Equals("localhost", StringComparison.OrdinalIgnoreCase)
               || n == "." || n.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
               || n.StartsWith(Environment.MachineName + ".", StringComparison.OrdinalIgnoreCase);
    }

    private static EventLogSession OpenSession(DcConfig dc, string? password)
    {
        // Only the local machine without another account avoids a remote session. With another
        // account, even the local name opens a session with credentials.
        if (IsLocal(dc.Name) && !dc.UseOtherAccount)
            return new EventLogSession();

        if (!dc.UseOtherAccount)
            return new EventLogSession(dc.Name);

        var (domain, user) = SplitAccount(dc.User);
        // SecureString is the documented credential type for EventLogSession; the plain
        // string lives no longer than this call.
        using var secure = new System.Net.NetworkCredential("", password ?? "").SecurePassword;
        return new EventLogSession(dc.Name, domain, user, secure, SessionAuthentication.Default);
    }

    /// <summary>"DOMAIN\user", "user@domain" or plain "user" into domain and user. Null domain = use the machine domain.</summary>
    public static (string? Domain, string User) SplitAccount(string account)
    {
        var a = account.Trim();
        var bs = a.IndexOf('\\');
        // A separator in the first position is not split on: the whole string becomes the user
        // name and the domain is null.
        if (bs > 0) return (a[..bs], a[(bs + 1)..]);
        var at = a.IndexOf('@');
        if (at > 0) return (a[(at + 1)..], a[..at]);
        return (null, a);
    }

    public LogInfo GetLogInfo(DcConfig dc, string? password)
    {
        using var session = OpenSession(dc, password);
        var info = session.GetLogInformation(Channel, PathType.LogName);
        long oldest = info.OldestRecordNumber ?? 0;
        long count = info.RecordCount ?? 0;
        DateTime? oldestTime = null;

        // The oldest event time is not part of EventLogInformation; read the first record.
        if (count > 0)
        {
            // If the first record cannot be read, OldestEventUtc stays null and the first-run
            // window check is skipped.
            try
            {
                var q = new EventLogQuery(Channel, PathType.LogName, "*") { Session = session };
                using var reader = new EventLogReader(q);
                using var first = reader.ReadEvent();
                if (first is not null)
                {
                    // Read forward with "*", the first event is the oldest, and its record id
                    // replaces OldestRecordNumber.
                    if (first.RecordId is > 0) oldest = first.RecordId.Value;
                    oldestTime = first.TimeCreated?.ToUniversalTime();
                }
            }
            catch (EventLogException) { }
        }

        return new LogInfo(true, oldest, count, oldestTime);
    }

    public IEnumerable<RawEvent> Read(DcConfig dc, string? password, long afterRecordId, DateTime sinceUtc,
                                      IReadOnlyList<int> eventIds, CancellationToken ct)
    {
        // Read is not an iterator. Every query runs to the end here, and the session is closed
        // before the caller sees the first event, so the caller's cap applies only once all
        // matching events are in memory.
        using var session = OpenSession(dc, password);
        var events = new List<RawEvent>();
        foreach (var query in BuildQueries(afterRecordId, sinceUtc, eventIds, 10))
        {
            var q = new EventLogQuery(Channel, PathType.LogName, query) { Session = session };
            using var reader = new EventLogReader(q);
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                using var ev = reader.ReadEvent();
                if (ev is null) break;
                events.Add(new RawEvent(ev.RecordId ?? 0, ev.TimeCreated?.ToUniversalTime() ?? DateTime.UtcNow, ev.ToXml()));
            }
        }
        // Oldest first, so the per-DC cap on a huge first run keeps the start and the next run
        // continues from there.
        return events.OrderBy(e => e.RecordId);
    }
}
