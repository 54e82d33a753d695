/*
 * Turns an Alert into the text each outbound channel needs: a Teams Adaptive Card, a Slack
 * message, and an email subject and body. Each method only builds strings and sends nothing. The
 * two JSON payloads are nested dictionaries serialized with System.Text.Json.
 */
using System.Text;
using System.Text.Json;

namespace DomainTrail.Core.Alerts;

public static class WebhookPayloads
{
    // Teams: an Adaptive Card inside a message attachment.
    public static string Teams(Alert a)
    {
        var card = new Dictionary<string, object>
        {
            ["type"] = "message",
            ["attachments"] = new object[]
            {
                new Dictionary<string, object>
                {
                    ["contentType"] = "application/vnd.microsoft.card.adaptive",
                    ["contentUrl"] = null!,
                    ["content"] = new Dictionary<string, object>
                    {
                        ["$schema"] = "http://adaptivecards.io/schemas/adaptive-card.json",
                        ["type"] = "AdaptiveCard",
                        ["version"] = "1.4",
                        ["body"] = new object[]
                        {
                            new Dictionary<string, object> { ["type"] = "TextBlock", ["text"] = $"{a.Severity}: {a.Title}", ["weight"] = "Bolder", ["size"] = "Medium", ["wrap"] = true },
                            new Dictionary<string, object> { ["type"] = "TextBlock", ["text"] = a.Body, ["wrap"] = true },
                            new Dictionary<string, object> { ["type"] = "TextBlock", ["text"] = "DomainTrail", ["isSubtle"] = true, ["size"] = "Small" },
                        },
                    },
                },
            },
        };
        return JsonSerializer.Serialize(card);
    }

    // Slack text message for the workspace's own incoming webhook.
    public static string Slack(Alert a)
    {
        var payload = new Dictionary<string, object>
        {
            ["text"] = $"*{SlackEscape(a.Severity.ToString())}: {SlackEscape(a.Title)}*\n{SlackEscape(a.Body)}",
        };
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// &amp; must be replaced first, or the &amp;lt; made from &lt; would turn into &amp;amp;lt;;
    /// for example a&lt;b becomes a&amp;lt;b.
    /// </summary>
    public static string SlackEscape(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    public static string EmailSubject(Alert a) => $"[DomainTrail] {a.Severity}: {a.Title}";

    public static string EmailBody(Alert a)
    {
        var sb = new StringBuilder();
        sb.AppendLine(a.Title).AppendLine().AppendLine(a.Body).AppendLine();
        sb.AppendLine($"Severity: {a.Severity}");
        // The domain controller line is left out when Dc is empty.
        if (a.Dc.Length > 0) sb.AppendLine($"Domain controller: {a.Dc}");
        sb.AppendLine($"Time: {a.TimeUtc:yyyy-MM-dd HH:mm} UTC");
        sb.AppendLine().AppendLine("Sent by DomainTrail, which runs on your own server. Evidence of what the event logs show.");
        return sb.ToString();
    }
}
