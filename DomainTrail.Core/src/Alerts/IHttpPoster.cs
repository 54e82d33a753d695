/*
 * Posts a JSON string to a URL and returns an integer result, with cancellation.
 */
namespace DomainTrail.Core.Alerts;

public interface IHttpPoster
{
    Task<int> PostJsonAsync(string url, string json, CancellationToken ct);
}
