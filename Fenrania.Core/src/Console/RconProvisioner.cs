using System.Security.Cryptography;
using Fenrania.Core.Models;

namespace Fenrania.Core.Console;

/// <summary>The outcome of enabling a server's RCON: the port it will listen on once the server restarts.</summary>
public sealed record RconProvisionResult(bool Ok, string Message, int Port);

/// <summary>Works out the config edits that turn a game's RCON on: the enable key, a generated password where none
/// is set, and a free port. It only plans; the caller saves the edits through the config writer.</summary>
public static class RconProvisioner
{
    private const string PasswordChars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";

    public static (Dictionary<string, string> Edits, RconProvisionResult Outcome) Plan(
        GameProfile profile, IReadOnlyDictionary<string, string> values, bool running, Func<int, bool> isPortFree)
    {
        var edits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(profile.RconEnableKey) || string.IsNullOrWhiteSpace(profile.RconPasswordKey))
            return (edits, new(false, "This game's console can't be enabled from its config.", 0));
        // The server rewrites its config when it shuts down, so an edit made while it runs would be lost.
        if (running) return (edits, new(false, "Stop the server first — it rewrites its config on shutdown.", 0));

        int port = ConsoleEndpoint.ParsePort(ConsoleEndpoint.Get(values, profile.RconPortKey), profile.RconDefaultPort);
        if (!isPortFree(port))
        {
            // Only a port the config names can be moved; the next free one above it is taken.
            var free = profile.RconPortKey is null ? 0 : Enumerable.Range(port + 1, 100).FirstOrDefault(isPortFree);
            if (free == 0) return (edits, new(false, $"Port {port} is in use by another program.", 0));
            edits[profile.RconPortKey!] = (port = free).ToString();
        }
        var enabled = ConsoleEndpoint.Get(values, profile.RconEnableKey);
        if (!ConsoleEndpoint.IsEnabled(enabled)) edits[profile.RconEnableKey] = TrueLike(enabled);
        if (string.IsNullOrEmpty(ConsoleEndpoint.Get(values, profile.RconPasswordKey)))
            edits[profile.RconPasswordKey] = RandomNumberGenerator.GetString(PasswordChars, 20);
        return (edits, new(true, edits.Count == 0
            ? $"RCON is already enabled on port {port}."
            : $"RCON enabled on port {port} — it takes effect on the next restart.", port));
    }

    // The new value keeps the spelling the file already uses for its old one: 0/1, lower case, or True.
    private static string TrueLike(string? old) =>
        old == "0" ? "1" : old is not null && old.Length > 0 && old == old.ToLowerInvariant() ? "true" : "True";
}
