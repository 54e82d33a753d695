/*
 * Possible results of an audit-settings check, including unknown and small log.
 */
namespace DomainTrail.Core.Audit;

public enum AuditStatus
{
    Ok,
    NotAuditing,
    Unknown,
    NotNeeded,
    SmallLog,
}
