/*
 * Channels an alert can be delivered through: tray, Teams, Slack and email.
 */
namespace DomainTrail.Core.Licensing;

public enum AlertChannel
{
    Tray,
    Teams,
    Slack,
    Email,
}
