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
}
