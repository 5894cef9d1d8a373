using System.Text.Json;
using Fenrania.Core.Config;
using Fenrania.Core.Console;
using Fenrania.Core.Models;

namespace Fenrania.Core.Query;

/// <summary>Players online and the server's limit; shown as "3/10".</summary>
public readonly record struct PlayerCount(int Current, int Max)
{
    public override string ToString() => $"{Current}/{Max}";
}

/// <summary>Which query a player count came from.</summary>
public enum PlayerCountSource { None, A2S, BedrockPing, PalworldApi }

/// <summary>A player query's answer: the count (null when none came), the player names where the query gives them,
/// and a short note saying why there is no count.</summary>
public sealed record PlayerQueryResult(PlayerCount? Count, PlayerCountSource Source, string? Note, IReadOnlyList<string>? Players = null);

/// <summary>Asks a running server how many players it has, by the query its game answers: Bedrock's ping, Palworld's
/// REST API, or A2S (every Source-query server) for the rest.</summary>
public sealed class PlayerCountResolver
{
    private const int PalworldAppId = 2394010;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    public async Task<PlayerQueryResult> ResolveAsync(ServerEntry entry, GameProfile? profile, string host, IUdpQuery udp, IHttpGet http)
    {
        if (entry.Kind == ServerKind.Bedrock)
        {
            var pong = await udp.QueryAsync(host, ConnectionInfo.ResolvePort(entry, profile) ?? 19132, BedrockPing.Ping(), Timeout);
            return pong is not null && BedrockPing.Parse(pong) is { } bedrock
                ? new(bedrock, PlayerCountSource.BedrockPing, null)
                : new(null, PlayerCountSource.BedrockPing, "no reply");
        }
        if (entry.AppId == PalworldAppId) return await PalworldAsync(entry, host, http);

        if (ConnectionInfo.ResolveQueryPort(entry, profile) is not { } port) return new(null, PlayerCountSource.None, "no query port");
        var info = await ChallengedAsync(udp, host, port, A2SInfo.Request(), c => A2SInfo.IsChallenge(c, out var n) ? n : null, n => A2SInfo.Request(n));
        if (info is null || A2SInfo.Parse(info) is not { } count) return new(null, PlayerCountSource.A2S, "no reply");
        // Names are asked for only when someone is on; an empty server has none to give.
        IReadOnlyList<string>? names = null;
        if (count.Current > 0
            && await ChallengedAsync(udp, host, port, A2SPlayer.Request(), c => A2SPlayer.IsChallenge(c, out var n) ? n : null, n => A2SPlayer.Request(n)) is { } list)
            names = A2SPlayer.Parse(list);
        return new(count, PlayerCountSource.A2S, null, names);
    }

    /// <summary>Sends a query and, when the server answers with a challenge, sends it again carrying the challenge.</summary>
    private static async Task<byte[]?> ChallengedAsync(IUdpQuery udp, string host, int port, byte[] request,
        Func<byte[], int?> challengeOf, Func<int, byte[]> withChallenge)
    {
        var reply = await udp.QueryAsync(host, port, request, Timeout);
        return reply is not null && challengeOf(reply) is { } c ? await udp.QueryAsync(host, port, withChallenge(c), Timeout) : reply;
    }

    /// <summary>Palworld answers no A2S; its REST API lists the players, with the admin password its settings file holds.</summary>
    private static async Task<PlayerQueryResult> PalworldAsync(ServerEntry entry, string host, IHttpGet http)
    {
        var ini = new[] { "WindowsServer", "LinuxServer" }
            .Select(os => Path.Combine(entry.InstallPath, "Pal", "Saved", "Config", os, "PalWorldSettings.ini"))
            .FirstOrDefault(File.Exists);
        var settings = ini is null ? null : PalworldIniFile.Load(ini);
        if (settings is null || !string.Equals(settings.Get("RESTAPIEnabled"), "True", StringComparison.OrdinalIgnoreCase))
            return new(null, PlayerCountSource.PalworldApi, "enable the REST API");
        var port = int.TryParse(settings.Get("RESTAPIPort"), out var p) ? p : 8212;
        var reply = await new PalworldApiClient(http, host, port, settings.Get("AdminPassword") ?? "", Timeout).SendAsync("ShowPlayers");
        if (!reply.Ok) return new(null, PlayerCountSource.PalworldApi, "no reply");
        using var doc = JsonDocument.Parse(reply.Text);
        var names = doc.RootElement.GetProperty("players").EnumerateArray()
            .Select(pl => pl.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "").ToList();
        var max = int.TryParse(settings.Get("ServerPlayerMaxNum"), out var m) ? m : 32;
        return new(new PlayerCount(names.Count, max), PlayerCountSource.PalworldApi, null, names);
    }
}
