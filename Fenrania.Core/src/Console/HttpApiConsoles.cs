/*
 * Both classes turn a typed console line into an HTTP request through IHttpGet and turn the reply
 * into a ConsoleResult. The Palworld client maps the line's first word, in any case and with a
 * leading slash ignored, to a REST endpoint and JSON body, and sends basic auth on every request.
 * An unknown word fails before any request is made. The Satisfactory client wraps the whole line
 * in one RunCommand call with a bearer token and reads the result text and returnValue from the
 * reply. A null reply from either means the request was rejected.
 */
using System.Text;
using System.Text.Json;
using Fenrania.Core.Query;

namespace Fenrania.Core.Console;

/// <summary>Palworld's console: its REST API (HTTP basic auth as <c>admin</c> with the AdminPassword), reached with
/// the in-game admin command words — Broadcast, Save, Shutdown, DoExit, ShowPlayers, Info, KickPlayer, BanPlayer,
/// UnBanPlayer — each mapped to its endpoint.</summary>
public sealed class PalworldApiClient : IConsoleTransport
{
    private readonly IHttpGet _http;
    private readonly string _base;
    private readonly Dictionary<string, string> _auth;
    private readonly TimeSpan _timeout;

    /// <param name="timeout">Per request; 5 seconds by default.</param>
    public PalworldApiClient(IHttpGet http, string host, int port, string password, TimeSpan? timeout = null)
    {
        _http = http;
        _timeout = timeout ?? TimeSpan.FromSeconds(5);
        _base = $"http://{host}:{port}/v1/api/";
        // The header is built once from "admin:" plus the password, UTF-8 encoded and then
        // Base64'd, so a changed password needs a new client.
        _auth = new() { ["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + password)) };
    }

    public async Task<ConsoleResult> SendAsync(string command, CancellationToken ct = default)
    {
        // For "/Broadcast Hello all", the line is trimmed and loses its slash, then is split at
        // the first space into "Broadcast" and "Hello all"; later spaces stay in the rest.
        var parts = (command ?? "").Trim().TrimStart('/').Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var rest = parts.Length > 1 ? parts[1].Trim() : "";
        // The default arm gives a null method, which is the unknown-command signal checked below.
        // Every arm that uses POST supplies a body.
        var (method, path, body) = (parts.FirstOrDefault() ?? "").ToLowerInvariant() switch
        {
            "showplayers" => ("GET", "players", null),
            "info" => ("GET", "info", null),
            "broadcast" => ("POST", "announce", Json(new { message = rest })),
            "save" => ("POST", "save", "{}"),
            "doexit" => ("POST", "stop", "{}"),
            "shutdown" => ("POST", "shutdown", ShutdownBody(rest)),
            "kickplayer" => ("POST", "kick", Json(new { userid = rest, message = "" })),
            "banplayer" => ("POST", "ban", Json(new { userid = rest, message = "" })),
            "unbanplayer" => ("POST", "unban", Json(new { userid = rest })),
            _ => ((string?)null, "", (string?)null),
        };
        if (method is null)
            return ConsoleResult.Fail("Palworld's API takes: ShowPlayers, Info, Broadcast <text>, Save, Shutdown [seconds] [text], DoExit, KickPlayer <id>, BanPlayer <id>, UnBanPlayer <id>.");
        var reply = method == "GET"
            ? await _http.GetAsync(_base + path, _auth, _timeout)
            : await _http.PostAsync(_base + path, body!, _auth, _timeout);
        // An empty but non-null reply still counts as success and is shown as "OK".
        return reply is null ? ConsoleResult.Fail("The server's REST API didn't accept the request — check it runs and the admin password.")
            : ConsoleResult.Pass(reply.Length > 0 ? reply : "OK");
    }

    // "Shutdown 30 Restarting" waits 30 seconds and shows the text; the wait defaults to 10.
    private static string ShutdownBody(string rest)
    {
        var words = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // "Shutdown now please" has no leading number, so it waits 10 seconds and sends "now
        // please" as the message. An empty rest gives 10 seconds and an empty message.
        return int.TryParse(words.FirstOrDefault(), out var wait)
            ? Json(new { waittime = wait, message = words.Length > 1 ? words[1] : "" })
            : Json(new { waittime = 10, message = rest });
    }

    private static string Json(object o) => JsonSerializer.Serialize(o);
}

/// <summary>Satisfactory's console: its HTTPS API's RunCommand, authorised by the API token the game hands out
/// (<c>server.GenerateAPIToken</c> in its own console).</summary>
public sealed class SatisfactoryApiClient : IConsoleTransport
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    private readonly IHttpGet _http;
    private readonly string _url;
    private readonly Dictionary<string, string> _auth;

    public SatisfactoryApiClient(IHttpGet http, string host, int port, string token)
    {
        _http = http;
        _url = $"https://{host}:{port}/api/v1";
        _auth = new() { ["Authorization"] = "Bearer " + token };
    }

    public async Task<ConsoleResult> SendAsync(string command, CancellationToken ct = default)
    {
        // The line is sent unchanged, as {"function":"RunCommand","data":{"command":…}}.
        var body = JsonSerializer.Serialize(new { function = "RunCommand", data = new { command } });
        var reply = await _http.PostAsync(_url, body, _auth, Timeout);
        if (reply is null) return ConsoleResult.Fail("The server's API didn't accept the request — check it runs and the API token.");
        try
        {
            // A reply that is not JSON lands in the catch and is passed through whole as the
            // result text.
            using var doc = JsonDocument.Parse(reply);
            // The reply is {"data":{"commandResult":"…","returnValue":bool}}; the case of the names is not relied on.
            var data = Property(doc.RootElement, "data");
            var text = data is { } d ? Property(d, "commandResult")?.GetString() ?? "" : "";
            // Only an explicit false returnValue fails the command. A missing data or returnValue
            // passes with whatever text was found, possibly empty.
            return data is { } dd && Property(dd, "returnValue") is { ValueKind: JsonValueKind.False }
                ? ConsoleResult.Fail(text.Length > 0 ? text : "The server didn't run the command.")
                : ConsoleResult.Pass(text);
        }
        catch (JsonException) { return ConsoleResult.Pass(reply); }
    }

    /// <summary>
    /// This returns the first property whose name matches ignoring case. It gives null when the
    /// element is not an object or has no such property.
    /// </summary>
    private static JsonElement? Property(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object
            ? e.EnumerateObject().Where(p => p.NameEquals(name) || string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                .Select(p => (JsonElement?)p.Value).FirstOrDefault()
            : null;
}
