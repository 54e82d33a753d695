/*
 * Report types: changes, privileged changes, password resets, lockouts, stale accounts and logons.
 */
namespace DomainTrail.Core.Reporting;

public enum ReportKind
{
    Changes,
    PrivilegedChanges,
    PasswordResets,
    Lockouts,
    StaleAccounts,
    Logons,
}
