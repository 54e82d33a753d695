using DomainTrail.Core.Config;

namespace DomainTrail.Core.Collector;

public interface IEventSource
{
    LogInfo GetLogInfo(DcConfig dc, string? password);

    /// <summary>
    /// The sequence may be lazy, so read errors can surface during enumeration.
    /// </summary>
    IEnumerable<RawEvent> Read(DcConfig dc, string? password, long afterRecordId, DateTime sinceUtc, IReadOnlyList<int> eventIds, CancellationToken ct);
}
