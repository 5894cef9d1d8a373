using Fenrania.Core.Models;

namespace Fenrania.Core.Console;

/// <summary>The lines a game's server reads on stdin to stop gracefully, to save, and (<see cref="Say"/>, a prefix
/// for the message) to speak to its players; null where the game has no such line.</summary>
public sealed record ConsoleProfile(string? Stop, string? Save, string? Say)
{
    public static ConsoleProfile Empty { get; } = new(null, null, null);

    /// <summary>A console that can warn players, so an update drains them first instead of cutting them off.</summary>
    public bool HasConsole => Say is not null;
}

/// <summary>Which <see cref="ConsoleProfile"/> a server gets, from its kind and catalog game.</summary>
public static class ConsoleCommands
{
    private static readonly ConsoleProfile Minecraft = new("stop", "save-all", "say ");
    private static readonly ConsoleProfile TerrariaLike = new("exit", "save", "say ");

    public static ConsoleProfile For(ServerEntry entry, GameProfile? profile)
    {
        // Bedrock is told by its kind, as the config schemas tell it; it has no plain save line.
        if (entry.Kind == ServerKind.Bedrock) return new("stop", null, "say ");
        return entry.AppId switch
        {
            900_000_001 => Minecraft,                       // Minecraft Java
            105600 or 1281930 => TerrariaLike,              // Terraria, tModLoader
            900_000_002 => new("/stop", "/autosavenow", "/announce "), // Vintage Story
            380870 => new("quit", "save", null),            // Project Zomboid
            // Another stdin server still gets the common stop line before the launcher falls back to ending it.
            _ => profile?.ConsoleTransport == "stdin" ? new("stop", null, null) : ConsoleProfile.Empty,
        };
    }
}
