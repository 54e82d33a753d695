namespace DomainTrail.Core.Alerts;

/// <summary>POSTs JSON to a webhook URL. Short timeout: an alert must never hold up a run.</summary>
public sealed class HttpPoster : IHttpPoster {
    /// <summary>
    /// One shared client for every post. When the 20 second timeout hits, it surfaces as an
    /// exception for the caller to handle.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };

    public async Task<int> PostJsonAsync(string url, string json, CancellationToken ct) {
        using StringContent content = new(json, System.Text.Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await Client.PostAsync(url, content, ct).ConfigureAwait(false);
        // A non-2xx status is returned rather than thrown, and the caller decides what counts as
        // success.
        return (int)response.StatusCode;
    }
}
