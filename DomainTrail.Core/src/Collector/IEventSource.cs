using DomainTrail.Core.Config;

namespace DomainTrail.Core.Collector;

/// <summary>Where events come from. The real one reads the remote Security log; tests use a fake.</summary>
public interface IEventSource
{
    LogInfo GetLogInfo(DcConfig dc, string? password);

    /// <summary>
    /// Read-only. Never writes to the domain controller.
    /// The sequence may be lazy, so read errors can surface during enumeration.
    /// </summary>
    IEnumerable<RawEvent> Read(DcConfig dc, string? password, long afterRecordId, DateTime sinceUtc, IReadOnlyList<int> eventIds, CancellationToken ct);
}
