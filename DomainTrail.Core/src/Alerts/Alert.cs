/*
 * Holds one alert's rule, severity, UTC time, text and domain controller; the dispatcher claims
 * Key in the history so each alert goes out once.
 */
using DomainTrail.Core.Model;

namespace DomainTrail.Core.Alerts;

/// <summary>One alert, ready to be delivered.</summary>
public sealed class Alert {
    public AlertRule Rule { get; set; }
    public Severity Severity { get; set; }
    public DateTime TimeUtc { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Dc { get; set; } = "";
    public string Key { get; set; } = "";
}
