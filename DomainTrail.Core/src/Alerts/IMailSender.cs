/*
 * Sends one mail message, given the SMTP settings, a password, a subject and a body.
 */
using DomainTrail.Core.Config;

namespace DomainTrail.Core.Alerts;

public interface IMailSender
{
    Task SendAsync(SmtpSettings smtp, string? password, string subject, string body, CancellationToken ct);
}
