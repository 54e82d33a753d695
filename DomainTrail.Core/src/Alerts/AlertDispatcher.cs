/*
 * Delivers each alert, highest Severity value first, to the tray callback, the Teams and Slack
 * webhooks and email. Each channel runs only when both its setting and the edition allow it.
 * DeliverAsync filters every alert by minimum severity and claims its key in the history before
 * any channel runs. Webhook and Email turn every failure except caller cancellation into a failed
 * DeliveryResult through Fail, which also logs it. Cancellation through the token is rethrown
 * instead of recorded.
 */
using DomainTrail.Core.Config;
using DomainTrail.Core.Licensing;
using DomainTrail.Core.Model;
using Serilog;

namespace DomainTrail.Core.Alerts;

/// <summary>
/// Sends new alerts to every configured channel. A channel that fails is skipped and logged: a
/// collection run must never fail because a webhook or mail server is down. Channels are gated by
/// <see cref="EditionPolicy"/>. Every alert except a test alert is claimed in the
/// <see cref="AlertHistory"/> first, so one alert goes out once however many times the run is repeated.
/// </summary>
public sealed class AlertDispatcher {
    private readonly IHttpPoster _http;
    private readonly IMailSender _mail;
    /// <summary>
    /// When null, nothing is deduplicated, and every alert that passes the severity filter is sent
    /// on each call.
    /// </summary>
    private readonly AlertHistory? _history;

    public AlertDispatcher(IHttpPoster http, IMailSender mail, AlertHistory? history = null) {
        _http = http;
        _mail = mail;
        _history = history;
    }

    /// <summary>An HTTPS URL and nothing else, checked before anything is sent to it.</summary>
    public static bool IsAcceptableWebhookUrl(string url)
        => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out Uri? u)
           && u.Scheme == Uri.UriSchemeHttps && u.Host.Length > 0;

    public async Task<List<DeliveryResult>> DeliverAsync(IEnumerable<Alert> alerts, AlertSettings s,
        bool paid, Func<string, string?> secret, Action<Alert>? tray, DateTime nowUtc,
        CancellationToken ct = default) {
        List<DeliveryResult> results = [];
        foreach (Alert alert in alerts.OrderByDescending(a => a.Severity)) {
            // Test alerts skip the MinSeverity check, so a test reaches the channels whatever
            // minimum is configured.
            if (alert.Severity < s.MinSeverity && alert.Rule != AlertRule.Test) continue;
            // The claim is made before any channel is tried. A key is therefore recorded even if
            // every channel then fails, and a repeated run will not retry that alert.
            if (alert.Rule != AlertRule.Test && _history != null && !_history.TryClaim(alert.Key, nowUtc)) continue;

            // The tray result is reported as delivered even when no tray callback was passed.
            if (s.Tray && EditionPolicy.CanDeliver(AlertChannel.Tray, paid)) {
                tray?.Invoke(alert);
                results.Add(new DeliveryResult(AlertChannel.Tray, alert.Key, true, ""));
            }
            if (s.Teams && EditionPolicy.CanDeliver(AlertChannel.Teams, paid))
                results.Add(await Webhook(AlertChannel.Teams, AlertSettings.TeamsKey, WebhookPayloads.Teams(alert), alert, secret, ct));
            if (s.Slack && EditionPolicy.CanDeliver(AlertChannel.Slack, paid))
                results.Add(await Webhook(AlertChannel.Slack, AlertSettings.SlackKey, WebhookPayloads.Slack(alert), alert, secret, ct));
            if (s.Email && EditionPolicy.CanDeliver(AlertChannel.Email, paid))
                results.Add(await Email(s, alert, secret, ct));
        }
        return results;
    }

    private async Task<DeliveryResult> Webhook(AlertChannel channel, string secretKey, string payload, Alert a,
        Func<string, string?> secret, CancellationToken ct) {
        // The webhook address comes from the secret lookup by its settings key, not from the
        // settings object.
        string? url = secret(secretKey);
        // A null address fails this check because Uri.TryCreate rejects null, so nothing is posted
        // and a failed result is returned.
        if (!IsAcceptableWebhookUrl(url!))
            return Fail(channel, a, $"{channel} webhook: no valid https address is saved.");
        try {
            int status = await _http.PostJsonAsync(url!.Trim(), payload, ct).ConfigureAwait(false);
            // Any 2xx status counts as delivered. For example, 204 passes, while 301 or 429
            // becomes a failed result with the status in its message.
            return status is >= 200 and < 300 ? new DeliveryResult(channel, a.Key, true, "")
                                              : Fail(channel, a, $"{channel} answered HTTP {status}.");
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            // Rethrown only when the caller's token asked for it. An OperationCanceledException
            // from the HTTP client's own timeout falls to the next catch and becomes a failed
            // result.
            throw;
        } catch (Exception e) {
            // Only the exception type name goes into the result, not its message.
            return Fail(channel, a, $"{channel} could not be reached ({e.GetType().Name}).");
        }
    }

    private async Task<DeliveryResult> Email(AlertSettings s, Alert a, Func<string, string?> secret, CancellationToken ct) {
        // Incomplete settings give a readable failure before any connection is attempted.
        if (!s.Smtp.IsComplete)
            return Fail(AlertChannel.Email, a, "Email: the mail server, sender and recipient are not all set.");
        try {
            // The SMTP password comes from the secret lookup and may be null; the sender turns
            // null into an empty password when a user is set.
            await _mail.SendAsync(s.Smtp, secret(AlertSettings.SmtpPasswordKey), WebhookPayloads.EmailSubject(a), WebhookPayloads.EmailBody(a), ct)
                       .ConfigureAwait(false);
            return new DeliveryResult(AlertChannel.Email, a.Key, true, "");
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            throw;
        } catch (Exception e) {
            return Fail(AlertChannel.Email, a, "Email could not be sent (" + e.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Each failure is logged as a warning and returned with Ok false, so the caller gets one
    /// result per alert and channel, failed or not.
    /// </summary>
    private static DeliveryResult Fail(AlertChannel channel, Alert a, string error) {
        Log.Warning("Alert delivery failed: {Channel}: {Reason}", channel, error);
        return new DeliveryResult(channel, a.Key, false, error);
    }
}
