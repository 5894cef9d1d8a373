using System.Text;
using Fenrania.Core.Models;

namespace Fenrania.Core.Query;

/// <summary>
/// Source engine (A2S_INFO) query codec: the live player-count source for Counter-Strike, Rust, Ark, Valheim,
/// and everything else on UDP.
/// </summary>
public static class A2SInfo
{
    private static readonly byte[] Header = [0xFF, 0xFF, 0xFF, 0xFF];

    /// <summary>The 25-byte A2S_INFO request; append <paramref name="challenge"/> from a challenge reply (Source era).</summary>
    public static byte[] Request(int? challenge = null)
    {
        var req = new List<byte>();
        req.AddRange(Header);
        req.Add(0x54);
        req.AddRange(Encoding.ASCII.GetBytes("Source Engine Query"));
        req.Add(0x00);
        if (challenge.HasValue)
        {
            // BitConverter uses machine byte order, which is little-endian on .NET 8's usual
            // targets, and that is the byte order the challenge is sent in.
            req.AddRange(BitConverter.GetBytes(challenge.Value));
        }
        return [.. req];
    }

    /// <summary>True when <paramref name="resp"/> is an A2S challenge reply; <paramref name="challenge"/> is the token to resend.</summary>
    public static bool IsChallenge(byte[] resp, out int challenge)
    {
        challenge = 0;
        // Nine bytes hold the 4-byte header, the type byte and a 4-byte challenge.
        if (resp.Length < 9 || resp[4] != 0x41)
        {
            return false;
        }
        challenge = BitConverter.ToInt32(resp, 5);
        return true;
    }

    /// <summary>Parses an A2S_INFO reply (0x49) into the online and maximum player counts.</summary>
    public static PlayerCount? Parse(byte[] resp)
    {
        try
        {
            if (resp.Length < 6 || resp[4] != 0x49)
            {
                return null;
            }
            // Offset 6 skips the 4-byte header, the type byte and the protocol byte.
            var i = 6;
            // Four NUL-terminated strings come before the app id. A missing terminator runs i past
            // the end and is caught by the length check below.
            for (var strings = 0; strings < 4; strings++)
            {
                while (i < resp.Length && resp[i] != 0) { i++; } // short string + NUL
                i++;
            }
            i += 2; // skip Short app-id
            // Both count bytes must be inside the reply, or the result is null.
            if (i + 1 >= resp.Length)
            {
                return null;
            }
            byte players = resp[i], max = resp[i + 1];
            return new PlayerCount(players, max);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>Player-info query (A2S_PLAYER 0x55): a live per-player name list.</summary>
public static class A2SPlayer
{
    private static readonly byte[] Header = [0xFF, 0xFF, 0xFF, 0xFF];

    public static byte[] Request(int challenge = -1)
    {
        var req = new List<byte>();
        req.AddRange(Header);
        req.Add(0x55);
        // BitConverter gives machine byte order, little-endian on usual targets, so -1 goes out as
        // four 0xFF bytes.
        req.AddRange(BitConverter.GetBytes(challenge)); // -1 prompts the challenge reply
        return [.. req];
    }

    public static bool IsChallenge(byte[] resp, out int challenge)
    {
        challenge = 0;
        if (resp == null || resp.Length < 9 || resp[4] != 0x41)
        {
            return false;
        }
        challenge = BitConverter.ToInt32(resp, 5);
        return true;
    }

    /// <summary>Parses an A2S_PLAYER (0x44) reply: entries of index-byte, NUL name, int score, float duration.</summary>
    public static IReadOnlyList<string> Parse(byte[] resp)
    {
        var names = new List<string>();
        try
        {
            if (resp == null || resp.Length < 6 || resp[4] != 0x44)
            {
                return names;
            }
            // The reply's second payload byte states the entry count, but parsing also stops at
            // the end of the buffer.
            var count = resp[5];
            var i = 6;
            for (var n = 0; n < count && i < resp.Length; n++)
            {
                i++; // entry index
                var start = i;
                while (i < resp.Length && resp[i] != 0) { i++; }
                // A name with no terminator ends the parse and keeps the names read so far.
                if (i >= resp.Length)
                {
                    break;
                }
                var name = Encoding.UTF8.GetString(resp, start, i - start);
                i++;      // NUL
                // Score and duration are skipped unread. The loop condition then stops a reply
                // that is cut short.
                i += 8;   // int32 score + float32 duration
                // Blank names are skipped, so the list can be shorter than the count byte.
                if (!string.IsNullOrWhiteSpace(name))
                {
                    names.Add(name);
                }
            }
        }
        catch
        {
            // Torn/short replies yield whatever parsed cleanly so far.
        }
        return names;
    }
}

/// <summary>Bedrock's RakNet unconnected-ping (Minecraft Bedrock 19132/udp): pongs with the player counts.</summary>
public static class BedrockPing
{
    /// <summary>The RakNet OFFLINE_MESSAGE_DATA_ID.</summary>
    private static readonly byte[] Magic = [0x00, 0xFF, 0xFF, 0x00, 0xFE, 0xFE, 0xFE, 0xFE, 0xFD, 0xFD, 0xFD, 0xFD, 0x12, 0x34, 0x56, 0x78];

    public static byte[] Ping()
    {
        // 0x01 | timestamp(int64 LE) | MAGIC | guid; the pong echoes.
        var req = new List<byte> { 0x01 };
        // A zero timestamp and a zero guid are sent. The parse does not read either one back.
        req.AddRange(BitConverter.GetBytes(0L));
        req.AddRange(Magic);
        req.AddRange(BitConverter.GetBytes(0L));
        return [.. req];
    }

    public static PlayerCount? Parse(byte[] pong)
    {
        try
        {
            // 0x1C marks an unconnected pong. The semicolon-separated status string is read from
            // offset 35 on.
            if (pong.Length < 35 || pong[0] != 0x1C)
            {
                return null;
            }
            // Fields 4 and 5, counting from zero, hold the online and maximum player counts.
            // Example: "a;b;c;d;3;10" gives 3 online out of 10.
            var parts = Encoding.UTF8.GetString(pong, 35, pong.Length - 35).Split(';');
            if (parts.Length < 6)
            {
                return null;
            }
            return int.TryParse(parts[4], out var on) && int.TryParse(parts[5], out var max) ? new PlayerCount(on, max) : null;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>How the UI finds where a server listens and how to query it: the parsed launch args first, then profile defaults.</summary>
public static class ConnectionInfo
{
    /// <summary>The game port from the launch args (-port/+port/+server.port), else profile GamePort (null = unknown).</summary>
    public static int? ResolvePort(ServerEntry entry, GameProfile? profile)
    {
        // Matches an optional + or -, an optional "server." and then "port", followed by 2 to 5
        // digits. A "port" that sits inside a longer word is not matched, because it must follow
        // the start or a space.
        var fromArgs = PortFromArgs(entry.Args, @"(?:^|\s)[+\-]?(?:server\.)?port[=\s]+(\d{2,5})");
        if (fromArgs != null)
        {
            return fromArgs;
        }
        return profile is { GamePort: > 0 } ? profile.GamePort : null;
    }

    /// <summary>"ip:port" for copy/paste: override ip, then configured ip, then the detected ip; the port likewise.</summary>
    public static string? ResolvePublicAddress(string? overrideIp, string? overridePort, string? configuredIp, string? configuredPort, string? detectedIp, int? detectedPort)
    {
        // An empty string is not null, so an empty override still takes precedence over the values
        // after it.
        var ip = overrideIp ?? configuredIp ?? detectedIp;
        if (ip == null)
        {
            return null;
        }
        var port = overridePort ?? configuredPort ?? detectedPort?.ToString();
        return port != null ? ip + ":" + port : ip;
    }

    /// <summary>A2S/Bedrock-ping port: explicit queryport arg, profile QueryPort, else game port + 1 (null = unknown).</summary>
    public static int? ResolveQueryPort(ServerEntry entry, GameProfile? profile)
    {
        // The pattern has no word anchor, so it also matches "queryport" inside a longer argument
        // name.
        var fromArgs = PortFromArgs(entry.Args, @"queryport[=\s]+(\d{2,5})");
        if (fromArgs != null)
        {
            return fromArgs;
        }
        if (profile is { QueryPort: > 0 })
        {
            return profile.QueryPort;
        }
        var game = ResolvePort(entry, profile);
        // When the game port is unknown, null + 1 stays null. Example: game port 27015 gives
        // 27016.
        return game + 1;
    }

    private static int? PortFromArgs(string args, string pattern)
    {
        if (string.IsNullOrWhiteSpace(args))
        {
            return null;
        }
        var m = System.Text.RegularExpressions.Regex.Match(args, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m.Success && int.TryParse(m.Groups[1].Value, out var p) ? p : null;
    }
}
