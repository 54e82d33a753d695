/*
 * Sends one plain mail per call through SmtpClient, with a 20 second timeout, optional credentials
 * and every non-blank configured recipient.
 */
using System.Net;
using System.Net.Mail;
using DomainTrail.Core.Config;

namespace DomainTrail.Core.Alerts;

/// <summary>
/// Mail submission via SmtpClient on the configured host and port. TLS (<see cref="SmtpClient.EnableSsl"/>)
/// follows the UseSsl setting.
/// </summary>
public sealed class SmtpMailSender : IMailSender {
    public async Task SendAsync(SmtpSettings smtp, string? password, string subject, string body, CancellationToken ct) {
        using SmtpClient client = new(smtp.Host, smtp.Port) {
            EnableSsl = smtp.UseSsl,
            Timeout = 20_000,
        };
        // Credentials are set only when a user name is configured, and a null password is sent as
        // empty.
        if (smtp.User.Length > 0)
            client.Credentials = new NetworkCredential(smtp.User, password ?? "");

        using MailMessage message = new() {
            From = new MailAddress(smtp.From),
            Subject = subject,
            Body = body,
        };
        // Blank recipient entries are skipped and the rest are trimmed; an address that cannot be
        // parsed throws here, before anything is sent.
        foreach (string to in smtp.To.Where(t => t.Trim().Length > 0))
            message.To.Add(to.Trim());

        await client.SendMailAsync(message, ct).ConfigureAwait(false);
    }
}
