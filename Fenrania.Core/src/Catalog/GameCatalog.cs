using System.Reflection;
using System.Text.Json;
using Fenrania.Core.Json;
using Fenrania.Core.Models;

namespace Fenrania.Core.Catalog;

public class GameCatalog
{
    private readonly Dictionary<int, GameProfile> _byAppId;

    /// <summary>
    /// TryAdd keeps the first profile for a repeated AppId and silently ignores later ones.
    /// </summary>
    private GameCatalog(IEnumerable<GameProfile> profiles)
    {
        _byAppId = new Dictionary<int, GameProfile>();
        foreach (var profile in profiles)
            _byAppId.TryAdd(profile.AppId, profile);
    }

    /// <summary>
    /// Builds a new list on each access, in dictionary order, which is not guaranteed to follow the
    /// JSON order.
    /// </summary>
    public IReadOnlyList<GameProfile> All => _byAppId.Values.ToList();

    public GameProfile? Find(int appId) =>
        _byAppId.TryGetValue(appId, out var profile) ? profile : null;

    /// <summary>
    /// Falls back to the game's own AppId when the game is unknown or IconAppId is zero or
    /// negative.
    /// </summary>
    public int ArtAppIdFor(int appId)
    {
        var profile = Find(appId);
        return profile is not null && profile.IconAppId > 0
            ? profile.IconAppId
            : appId;
    }

    /// <summary>
    /// Loads the catalog compiled into this library. The list is embedded as a resource, so the app
    /// no longer depends on shipping or keeping a loose <c>catalog.json</c> file next to the binary.
    /// </summary>
    /// <exception cref="InvalidOperationException">The embedded catalog resource is missing.</exception>
    public static GameCatalog LoadBuiltIn()
    {
        var assembly = Assembly.GetExecutingAssembly();

        // Matched by suffix rather than a hard-coded name: the project's default namespace prefixes
        // the logical resource name with folders, which has varied between builds.
        var resource = assembly.GetManifestResourceNames()
            .Single(name => name.EndsWith("catalog.json", StringComparison.OrdinalIgnoreCase));

        using var stream = assembly.GetManifestResourceStream(resource)!;
        using var reader = new StreamReader(stream);

        var profiles = JsonSerializer.Deserialize<List<GameProfile>>(reader.ReadToEnd(), JsonDefaults.Options);
        // A JSON literal null would make profiles null and the constructor would throw.
        return new GameCatalog(profiles!);
    }
}
