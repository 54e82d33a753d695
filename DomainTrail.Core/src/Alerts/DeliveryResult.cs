using DomainTrail.Core.Licensing;

namespace DomainTrail.Core.Alerts;

/// <summary>The outcome of sending one alert to one channel.</summary>
public sealed record DeliveryResult(AlertChannel Channel, string AlertKey, bool Ok, string Error);
