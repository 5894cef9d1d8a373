using Fenrania.Core.Models;

namespace Fenrania.Core.Console;

/// <summary>Where a server's console should be wired to, read from the SAME config files the game reads — what the
/// engine will NOT do is invent a credential, so if it cannot read one back the console is setup and never Remote.</summary>
public static class ConsoleEndpoint
{
    /// <summary>
    /// These are the spellings compared case-insensitively for an enable key; anything else, or a
    /// missing key, counts as disabled.
    /// </summary>
    private static readonly string[] EnabledSpellings = { "true", "1", "yes", "on" };

    /// <param name="hasStdin">Whether the server's stdin pipe is open; stdin is only offered when the process
    /// actually has one.</param>
    /// <param name="hasToken">Whether a console token was accepted at launch, for an HTTP API console whose profile
    /// names no password key.</param>
    public static ConsoleTarget Resolve(GameProfile profile, IReadOnlyDictionary<string, string> configValues,
        string installPath, bool hasStdin, bool hasToken) => profile?.ConsoleTransport switch
    {
        "stdin" when hasStdin => new ConsoleTarget(ConsoleCapabilityKind.Stdin, ConsoleTransportKind.Stdin, "", 0, ""),
        "source-rcon" => ResolveConfigCredential(profile, configValues, ConsoleTransportKind.SourceRcon),
        "battleye" => ResolveBattlEye(profile, installPath),
        "http-api" => ResolveHttpApi(profile, configValues, hasToken),
        _ => ConsoleTarget.None,
    };

    private static ConsoleTarget ResolveConfigCredential(GameProfile profile, IReadOnlyDictionary<string, string> configValues, ConsoleTransportKind transport)
    {
        // An enabled RCON without a password is still only a setup state, because no credential is
        // ever invented.
        bool enabled = IsEnabled(Get(configValues, profile.RconEnableKey));
        string password = Get(configValues, profile.RconPasswordKey) ?? "";
        int port = ParsePort(Get(configValues, profile.RconPortKey), profile.RconDefaultPort);
        if (!enabled || password.Length == 0) return new ConsoleTarget(ConsoleCapabilityKind.SetupEnableInConfig, transport, "", 0, "");
        // The address is always loopback, so the console only reaches a server on this machine.
        return new ConsoleTarget(ConsoleCapabilityKind.Remote, transport, "127.0.0.1", port, password);
    }

    /// <summary>
    /// An HTTP API console either reads its credential from the profile's <c>RconPasswordKey</c> or, when the
    /// profile names none, relies on a token accepted at launch; without that token it stays a setup state.
    /// </summary>
    private static ConsoleTarget ResolveHttpApi(GameProfile profile, IReadOnlyDictionary<string, string> configValues, bool hasToken)
    {
        // A profile that names a password key uses the Palworld API transport; one that names none
        // uses Satisfactory's, guarded by a token.
        if (!string.IsNullOrWhiteSpace(profile.RconPasswordKey))
            return ResolveConfigCredential(profile, configValues, ConsoleTransportKind.PalworldApi);
        if (!hasToken) return new ConsoleTarget(ConsoleCapabilityKind.SetupTokenFromGame, ConsoleTransportKind.SatisfactoryApi, "", 0, "");
        // The port is always the profile's default and no password is passed; the accepted token
        // stands in for one.
        return new ConsoleTarget(ConsoleCapabilityKind.Remote, ConsoleTransportKind.SatisfactoryApi, "127.0.0.1", profile.RconDefaultPort, "");
    }

    /// <summary>Reads the password and port from a <c>beserver*.cfg</c> in the install's <c>battleye</c> folder or,
    /// failing that, in the install folder itself.</summary>
    private static ConsoleTarget ResolveBattlEye(GameProfile profile, string installPath)
    {
        // A missing file, an unreadable file or a cfg with no password line all lead to the setup
        // state.
        var (password, port) = FindBeServerCfg(installPath) is { } cfg ? ParseBeServerCfg(cfg) : (null, null);
        if (string.IsNullOrWhiteSpace(password))
            return new ConsoleTarget(ConsoleCapabilityKind.SetupEnableInConfig, ConsoleTransportKind.BattlEye, "", 0, "");
        return new ConsoleTarget(ConsoleCapabilityKind.Remote, ConsoleTransportKind.BattlEye, "127.0.0.1",
            port ?? profile.RconDefaultPort, password);
    }

    private static string? FindBeServerCfg(string installPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath)) return null;
            // The folder name is matched case-insensitively; if several files match beserver*.cfg,
            // the first one enumerated is used.
            var beDir = Directory.EnumerateDirectories(installPath)
                .FirstOrDefault(d => string.Equals(Path.GetFileName(d), "battleye", StringComparison.OrdinalIgnoreCase));
            // The battleye folder is searched before the install folder itself.
            foreach (var root in new[] { beDir, installPath })
            {
                if (root is null) continue;
                var cfg = Directory.EnumerateFiles(root, "beserver*.cfg").FirstOrDefault();
                if (cfg is not null) return cfg;
            }
            return null;
        }
        catch { return null; }
    }

    /// <summary>The <c>RConPassword</c> and <c>RConPort</c> lines, with <c>//</c> comments stripped; a later line
    /// wins over an earlier one, and a port that does not parse is ignored.</summary>
    private static (string? Password, int? Port) ParseBeServerCfg(string path)
    {
        try
        {
            string? password = null;
            int? port = null;
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                // Everything from the first "//" onward is dropped, even inside a value, so a
                // password containing "//" is cut short.
                var body = raw.IndexOf("//", StringComparison.Ordinal) is var s && s >= 0 ? raw[..s] : raw;
                var line = body.Trim();
                if (line.Length == 0) continue;
                // A key must be followed by a space; a line that is only a key, or uses a tab, is
                // skipped.
                var space = line.IndexOf(' ');
                if (space < 0) continue;
                var key = line[..space];
                var value = line[(space + 1)..].Trim();
                if (string.Equals(key, "RConPassword", StringComparison.OrdinalIgnoreCase)) password = value;
                else if (string.Equals(key, "RConPort", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var p)) port = p;
            }
            return (password, port);
        }
        catch { return (null, null); }
    }

    internal static bool IsEnabled(string? value) =>
        value is not null && EnabledSpellings.Contains(value, StringComparer.OrdinalIgnoreCase);
    internal static int ParsePort(string? value, int defaultPort) =>
        int.TryParse(value, out var p) && p > 0 ? p : defaultPort;
    // An exact-case match is preferred, so a case-only collision between two entries cannot pick the wrong one.
    internal static string? Get(IReadOnlyDictionary<string, string> configValues, string? key)
    {
        // A profile that names no key reads as a missing value.
        if (key is null) return null;
        if (configValues.TryGetValue(key, out var exact)) return exact;
        foreach (var (k, v) in configValues)
            if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return v;
        return null;
    }
}
