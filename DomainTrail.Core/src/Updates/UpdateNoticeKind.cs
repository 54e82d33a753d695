/*
 * Two kinds of update notice: NewVersion and Ratchet.
 */
namespace DomainTrail.Core.Updates;

public enum UpdateNoticeKind
{
    NewVersion,
    Ratchet,
}
