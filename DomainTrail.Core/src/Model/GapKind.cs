namespace DomainTrail.Core.Model;

/// <summary>
/// default(GapKind) is LogWrapped, the first member.
/// </summary>
public enum GapKind
{
    LogWrapped,
    LogCleared,
    WindowShorterThanRequested,
    ReadFailed,

    /// <summary>The audit log was cleared, or rolled past us, before we read it.</summary>
    ChangesLost,

    /// <summary>An archived (.evtx) log could not be read.</summary>
    ArchiveSkipped,
}
