using Fenrania.Core.Models;
using Fenrania.Core.Net;

namespace Fenrania.Core.Art;

/// <summary>Box and hero art URLs known for an entry without any lookup: Steam's library art for a Steam app.
/// A download-only game (a synthetic app id of 900000000 or more, or a Bedrock server) has none here; its art
/// is found by name (SteamGridDB, Steam search) instead.</summary>
public static class NonSteamArt
{
    public static (string? BoxUrl, string? HeroUrl) For(int appId, ServerKind kind) =>
        kind == ServerKind.Steam && appId is > 0 and < 900000000
            ? (SteamHeader.Cdn(appId, "library_600x900.jpg"), SteamHeader.Cdn(appId, "library_hero.jpg"))
            : (null, null);
}
