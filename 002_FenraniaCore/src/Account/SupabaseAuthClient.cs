using System.Net.Http.Json;
using System.Text.Json;
using Fenrania.Core.Query;

namespace Fenrania.Core.Account;

/// <summary>
/// Client of the sign-in service's auth API (Supabase GoTrue, <c>{SupabaseUrl}/auth/v1</c>): email code,
/// OAuth with PKCE, token refresh and sign-out. Every call answers with an <see cref="AuthResult"/>, never throws.
/// </summary>
public sealed class SupabaseAuthClient
{
    // The shared IHttpGet only GETs, and every auth call is a POST, so requests go through this client.
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    readonly PlatformConfig _cfg;

    public SupabaseAuthClient(IHttpGet http, PlatformConfig cfg) => _cfg = cfg;

    string Base => _cfg.SupabaseUrl.TrimEnd('/') + "/auth/v1/";

    /// <summary>Asks the service to email a one-time code; creates the user on first use.</summary>
    public Task<AuthResult> SendOtpAsync(string email) =>
        PostAsync("otp", new { email, create_user = true }, null, expectSession: false);

    public Task<AuthResult> VerifyOtpAsync(string email, string code) =>
        PostAsync("verify", new { type = "email", email, token = code }, null, expectSession: true);

    /// <summary>
    /// The provider's sign-in page. The service hands back only <c>code</c>, so <paramref name="state"/>
    /// rides in the redirect URL, where the loopback listener checks it.
    /// </summary>
    public string AuthorizeUrl(string provider, string redirect, string challenge, string state) =>
        Base + "authorize?provider=" + Uri.EscapeDataString(provider)
             + "&redirect_to=" + Uri.EscapeDataString(redirect + "?state=" + state)
             + "&code_challenge=" + Uri.EscapeDataString(challenge) + "&code_challenge_method=s256";

    public Task<AuthResult> ExchangePkceAsync(string code, string verifier) =>
        PostAsync("token?grant_type=pkce", new { auth_code = code, code_verifier = verifier }, null, expectSession: true);

    public Task<AuthResult> RefreshAsync(string refreshToken) =>
        PostAsync("token?grant_type=refresh_token", new { refresh_token = refreshToken }, null, expectSession: true);

    /// <summary>Revokes the session's refresh tokens on the service.</summary>
    public Task<AuthResult> LogoutAsync(string accessToken) =>
        PostAsync("logout", new { }, accessToken, expectSession: false);

    async Task<AuthResult> PostAsync(string path, object body, string? bearer, bool expectSession)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Base + path) { Content = JsonContent.Create(body) };
            req.Headers.Add("apikey", _cfg.SupabaseAnonKey);
            req.Headers.Authorization = new("Bearer", bearer ?? _cfg.SupabaseAnonKey);
            using var resp = await Http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                return AuthResult.Fail((int)resp.StatusCode >= 500 ? AuthErrorKind.Network : AuthErrorKind.Rejected,
                    ErrorMessage(text) ?? $"Sign-in failed ({(int)resp.StatusCode}).");
            if (!expectSession) return new AuthResult(true, null, null, null);
            return ParseSession(text) is { } s ? AuthResult.Ok(s)
                : AuthResult.Fail(AuthErrorKind.Network, "The sign-in service sent no session.");
        }
        catch (Exception ex) { return AuthResult.Fail(AuthErrorKind.Network, ex.Message); }
    }

    static Session? ParseSession(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        if (!r.TryGetProperty("access_token", out var at) || !r.TryGetProperty("refresh_token", out var rt)) return null;
        var expires = r.TryGetProperty("expires_at", out var ea) && ea.TryGetInt64(out var sec)
            ? DateTimeOffset.FromUnixTimeSeconds(sec).UtcDateTime
            : DateTime.UtcNow.AddSeconds(r.TryGetProperty("expires_in", out var ei) && ei.TryGetInt32(out var s) ? s : 3600);
        return new Session(at.GetString()!, rt.GetString()!, expires);
    }

    // GoTrue words its errors as msg, error_description or message depending on the endpoint.
    static string? ErrorMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            foreach (var name in new[] { "msg", "error_description", "message" })
                if (doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString();
        }
        catch { }
        return null;
    }
}
