// A plain stand-in for the platform's online services, on loopback only: the sign-in service's auth API
// (email one-time code, token refresh, sign-out, as SupabaseAuthClient calls them under /auth/v1/) and the
// platform API's GET /entitlements. The real ones are hosted services that can't be had here. Codes and
// tokens are random and checked; refresh tokens are single-use. Every account is on the Free plan (unpaid)
// unless a test's own call to SetPlan says otherwise. There are no OAuth providers, so PKCE is not answered.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Fenrania.Stubs.PlatformService;

/// <summary>Loopback sign-in service and entitlements API.</summary>
public sealed class PlatformServiceStandIn : IDisposable
{
    public enum Plan { Free, Plus }

    static readonly TimeSpan AccessLifetime = TimeSpan.FromHours(1);
    static readonly TimeSpan GraceLifetime = TimeSpan.FromDays(7);

    readonly HttpListener _listener = new();
    readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);
    readonly ConcurrentDictionary<string, string> _codes = new();          // email → pending code
    readonly ConcurrentDictionary<string, string> _refresh = new();        // refresh token → email
    readonly ConcurrentDictionary<string, (string Email, DateTime Exp)> _access = new();
    readonly ConcurrentDictionary<string, Plan> _plans = new();

    public int Port { get; }
    /// <summary>Serves as both the sign-in service URL and the API base URL.</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    public PlatformServiceStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    /// <summary>The code last "emailed" to <paramref name="email"/>: the stand-in's mailbox.</summary>
    public string? LastCodeFor(string email) => _codes.TryGetValue(email, out var c) ? c : null;

    public void SetPlan(string email, Plan plan) => _plans[email] = plan;

    public void Dispose() { try { _listener.Close(); } catch { } }

    async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        int status;
        JsonNode? body;
        try
        {
            var input = req.HasEntityBody ? JsonNode.Parse(new StreamReader(req.InputStream).ReadToEnd()) : null;
            var path = req.Url!.AbsolutePath;
            var bearer = req.Headers["Authorization"] is { } a && a.StartsWith("Bearer ") ? a[7..] : null;
            // Any non-empty apikey header passes here, whereas the hosted sign-in service rejects
            // a key that does not belong to its project.
            if (path.StartsWith("/auth/v1/") && string.IsNullOrEmpty(req.Headers["apikey"]))
                (status, body) = (401, Error("No API key found in request"));
            else (status, body) = (req.HttpMethod, path, req.QueryString["grant_type"]) switch
            {
                ("POST", "/auth/v1/otp", _) => SendCode(Str(input, "email")),
                ("POST", "/auth/v1/verify", _) => Verify(Str(input, "email"), Str(input, "token")),
                ("POST", "/auth/v1/token", "refresh_token") => Refresh(Str(input, "refresh_token")),
                ("POST", "/auth/v1/logout", _) => Logout(bearer),
                ("GET", "/entitlements", _) => EntitlementsFor(bearer),
                _ => (404, Error("Not found")),
            };
        }
        catch { (status, body) = (400, Error("Bad request")); }
        try
        {
            ctx.Response.StatusCode = status;
            var bytes = body is null ? [] : Encoding.UTF8.GetBytes(body.ToJsonString());
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }
        catch { }
    }

    (int, JsonNode?) SendCode(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return (400, Error("An email address is required"));
        // A code here stays valid until it is verified or a new request for the same email
        // replaces it. There is no expiry and no limit on how often codes are sent, unlike the
        // hosted sign-in service.
        _codes[email] = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        return (200, new JsonObject());
    }

    (int, JsonNode?) Verify(string? email, string? code) =>
        email != null && code != null && _codes.TryRemove(new(email, code))
            ? (200, Issue(email))
            : (403, Error("Token has expired or is invalid"));

    (int, JsonNode?) Refresh(string? token) =>
        token != null && _refresh.TryRemove(token, out var email)
            ? (200, Issue(email))
            : (400, new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "Invalid Refresh Token" });

    (int, JsonNode?) Logout(string? bearer)
    {
        if (bearer is null || !_access.TryGetValue(bearer, out var who)) return (401, Error("Invalid token"));
        foreach (var kv in _refresh.Where(kv => kv.Value == who.Email)) _refresh.TryRemove(kv);
        foreach (var kv in _access.Where(kv => kv.Value.Email == who.Email)) _access.TryRemove(kv);
        return (204, null);
    }

    (int, JsonNode?) EntitlementsFor(string? bearer)
    {
        if (bearer is null || !_access.TryGetValue(bearer, out var who) || who.Exp <= DateTime.UtcNow)
            return (401, Error("Invalid token"));
        bool plus = _plans.TryGetValue(who.Email, out var p) && p == Plan.Plus;
        JsonObject Caps() => new() { ["unlimitedGames"] = plus, ["multiInstance"] = plus, ["mobile"] = plus, ["cloudSupervisor"] = plus };
        var graceExp = DateTimeOffset.UtcNow.Add(GraceLifetime).ToUnixTimeSeconds();
        return (200, new JsonObject
        {
            ["ownsPro"] = false,
            ["plus"] = plus
                ? new JsonObject { ["status"] = "active", ["periodEnd"] = DateTime.UtcNow.AddDays(30).ToString("O") }
                : new JsonObject { ["status"] = "none" },
            ["effective"] = Caps(),
            ["grace"] = Jwt(new JsonObject { ["sub"] = who.Email, ["exp"] = graceExp, ["effective"] = Caps() }),
        });
    }

    /// <summary>A new session in the sign-in service's shape: a signed access JWT and a single-use refresh token.</summary>
    JsonObject Issue(string email)
    {
        var exp = DateTimeOffset.UtcNow.Add(AccessLifetime);
        var access = Jwt(new JsonObject { ["sub"] = email, ["email"] = email, ["exp"] = exp.ToUnixTimeSeconds() });
        var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _access[access] = (email, exp.UtcDateTime);
        _refresh[refresh] = email;
        return new JsonObject
        {
            ["access_token"] = access, ["token_type"] = "bearer", ["expires_in"] = (int)AccessLifetime.TotalSeconds,
            ["expires_at"] = exp.ToUnixTimeSeconds(), ["refresh_token"] = refresh,
            ["user"] = new JsonObject { ["email"] = email },
        };
    }

    string Jwt(JsonObject payload)
    {
        var head = B64("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8.ToArray()) + "." + B64(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        return head + "." + B64(HMACSHA256.HashData(_signingKey, Encoding.ASCII.GetBytes(head)));
    }

    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static JsonObject Error(string msg) => new() { ["msg"] = msg };
    static string? Str(JsonNode? o, string name) => o?[name]?.GetValue<string>();
}
