/*
 * Severity levels declared from Info up to Critical, so their underlying values rise with
 * severity.
 */
namespace DomainTrail.Core.Model;

public enum Severity
{
    Info,
    Low,
    Medium,
    High,
    Critical,
}
