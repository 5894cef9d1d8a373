using System.Net.Http.Headers;
using System.Text;

namespace Fenrania.Core.Query;

/// <summary>The small HTTP surface the app's web callers share (a seam for tests): every call answers null or false
/// on a failed status, a timeout or a network error, so a caller never handles an exception for an unreachable host.</summary>
public interface IHttpGet
{
    /// <param name="auth">Extra request headers, such as Authorization.</param>
    /// <param name="bearerToken">An API key sent as <c>Authorization: Bearer</c>.</param>
    Task<string?> GetAsync(string url, IReadOnlyDictionary<string, string>? auth = null, TimeSpan? timeout = null, string? bearerToken = null);
    Task<byte[]?> GetBytesAsync(string url, IReadOnlyDictionary<string, string>? auth = null, TimeSpan? timeout = null);
    /// <summary>True when the URL answers a HEAD request with a success status.</summary>
    Task<bool> ExistsAsync(string url, TimeSpan? timeout = null);
    /// <summary>POSTs a JSON body (the HTTP consoles' commands); the reply body, "" when it has none.</summary>
    Task<string?> PostAsync(string url, string json, IReadOnlyDictionary<string, string>? auth = null, TimeSpan? timeout = null);
}

/// <summary>The real <see cref="IHttpGet"/> over one shared <see cref="HttpClient"/>.</summary>
public sealed class HttpGet : IHttpGet
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        // A game's own HTTPS console on this machine serves a self-signed certificate; only loopback is let through.
        ServerCertificateCustomValidationCallback = (request, _, _, errors) =>
            errors == System.Net.Security.SslPolicyErrors.None || request.RequestUri?.IsLoopback == true,
    })
    {
        Timeout = Timeout.InfiniteTimeSpan,
        DefaultRequestHeaders = { UserAgent = { new ProductInfoHeaderValue("Fenrania", "1.0") } },
    };

    public async Task<string?> GetAsync(string url, IReadOnlyDictionary<string, string>? auth = null, TimeSpan? timeout = null, string? bearerToken = null)
    {
        var request = Build(HttpMethod.Get, url, auth);
        if (bearerToken is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        return await SendAsync(request, timeout, r => r.Content.ReadAsStringAsync());
    }

    public Task<byte[]?> GetBytesAsync(string url, IReadOnlyDictionary<string, string>? auth = null, TimeSpan? timeout = null) =>
        SendAsync(Build(HttpMethod.Get, url, auth), timeout, r => r.Content.ReadAsByteArrayAsync());

    public async Task<bool> ExistsAsync(string url, TimeSpan? timeout = null) =>
        await SendAsync(Build(HttpMethod.Head, url, null), timeout, _ => Task.FromResult("")) is not null;

    public Task<string?> PostAsync(string url, string json, IReadOnlyDictionary<string, string>? auth = null, TimeSpan? timeout = null)
    {
        var request = Build(HttpMethod.Post, url, auth);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return SendAsync(request, timeout, r => r.Content.ReadAsStringAsync());
    }

    private static HttpRequestMessage Build(HttpMethod method, string url, IReadOnlyDictionary<string, string>? headers)
    {
        var request = new HttpRequestMessage(method, url);
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
            request.Headers.TryAddWithoutValidation(name, value);
        return request;
    }

    private static async Task<T?> SendAsync<T>(HttpRequestMessage request, TimeSpan? timeout, Func<HttpResponseMessage, Task<T>> read)
        where T : class
    {
        using var cts = new CancellationTokenSource(timeout ?? DefaultTimeout);
        try
        {
            using (request)
            using (var response = await Client.SendAsync(request, cts.Token))
                return response.IsSuccessStatusCode ? await read(response) : null;
        }
        catch { return null; }
    }
}
