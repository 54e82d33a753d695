/*
 * Kinds of alert condition, from privileged group changes to audit gaps, plus a test.
 */
namespace DomainTrail.Core.Alerts;

public enum AlertRule
{
    PrivilegedGroupChange,
    UserCreatedInPrivilegedOu,
    LockoutBurst,
    AuditLogCleared,
    AuditGap,
    Test,
}
