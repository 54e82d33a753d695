/*
 * Kinds of recorded change: user, password, lockout, group, computer and generic directory-object
 * changes, GPO link changes, logons and logoffs, special privileges, and audit log clearing.
 */
namespace DomainTrail.Core.Model;

public enum ChangeKind
{
    UserCreated,
    UserEnabled,
    UserDisabled,
    UserDeleted,
    UserChanged,
    PasswordChanged,
    PasswordReset,
    UserLockedOut,
    UserUnlocked,
    GroupCreated,
    GroupDeleted,
    GroupMemberAdded,
    GroupMemberRemoved,
    ComputerCreated,
    ComputerDeleted,
    DirectoryObjectChanged,
    DirectoryObjectCreated,
    DirectoryObjectMoved,
    DirectoryObjectDeleted,
    GpoLinkChanged,
    LogonSuccess,
    LogonFailed,
    Logoff,
    SpecialPrivileges,
    AuditLogCleared,
}
