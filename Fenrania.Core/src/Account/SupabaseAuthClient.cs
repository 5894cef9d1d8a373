using System.Text.Json;
using Fenrania.Core.Query;

namespace Fenrania.Core.Account;

/// <summary>
/// Client of the sign-in service's auth API (Supabase GoTrue, <c>{SupabaseUrl}/auth/v1</c>): email code,
/// OAuth with PKCE, token refresh and sign-out. Every call answers with an <see cref="AuthResult"/>, never throws.
/// </summary>
public sealed class SupabaseAuthClient
{
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    readonly IHttpGet _http;
    readonly PlatformConfig _cfg;

    public SupabaseAuthClient(IHttpGet http, PlatformConfig cfg)
    {
        _http = http;
        _cfg = cfg;
    }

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
        // The service wants its anon key on every call; a signed-in call carries the user's token instead.
        var headers = new Dictionary<string, string>
        {
            ["apikey"] = _cfg.SupabaseAnonKey,
            ["Authorization"] = "Bearer " + (bearer ?? _cfg.SupabaseAnonKey),
        };
        try
        {
            // IHttpGet answers null for a refusal and for an unreachable host alike.
            var reply = await _http.PostAsync(Base + path, JsonSerializer.Serialize(body), headers, Timeout);
            if (reply is null)
                return AuthResult.Fail(AuthErrorKind.Network, "The sign-in service refused the request or couldn't be reached.");
            if (!expectSession) return new AuthResult(true, null, null, null);
            return ParseSession(reply) is { } s ? AuthResult.Ok(s)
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
}
