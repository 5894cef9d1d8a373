/*
 * Looks up the newest published version, or the listing metadata, for an installed mod by working
 * out its source from the FullName prefix and sending it to a per-source helper. Both public
 * methods classify the mod with EffectiveSource and then call the Nexus, Modrinth, Thunderstore or
 * mod.io helper. Each helper pulls an id back out of the FullName and builds a new source client
 * over the shared HTTP getter. Every exception turns into null, so an unknown source, an
 * unparseable name, missing game data and a failed request all look the same to the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Fenrania.Core.Mods;

/// <summary>Checks installed-mod sources for published version strings. Best-effort, network only.</summary>
public sealed class ModUpdateChecker
{
    /// <summary>
    /// HTTP getter passed to each source client the helpers create; when the constructor gets none,
    /// a default HttpGet is made.
    /// </summary>
    private readonly Fenrania.Core.Query.IHttpGet _http;
    /// <summary>
    /// Optional key handed to each NexusSource; null is passed through unchanged.
    /// </summary>
    private readonly string? _nexusApiKeyOverride;

    public ModUpdateChecker(Fenrania.Core.Query.IHttpGet? http = null, string? nexusApiKeyOverride = null)
    {
        _http = http ?? new Fenrania.Core.Query.HttpGet();
        _nexusApiKeyOverride = nexusApiKeyOverride;
    }

    /// <summary>
    /// Source family derived from the install's FullName prefix — not InstalledMod.Source — so
    /// update checks stay correct even when Source is unset or wrong (e.g. address_mods installs
    /// parsed before that game had address capabilities). Unknown prefixes fall back to Source.
    /// </summary>
    public static ModSourceKind? EffectiveSource(InstalledMod mod)
    {
        // A null FullName becomes empty, so none of the prefix checks match and the stored Source
        // is used.
        var fullName = mod.FullName ?? "";
        if (fullName.StartsWith("nexus-", StringComparison.OrdinalIgnoreCase)) return ModSourceKind.NexusMods;
        if (fullName.StartsWith("modio-", StringComparison.OrdinalIgnoreCase)) return ModSourceKind.Modio;
        if (fullName.StartsWith("modrinth-", StringComparison.OrdinalIgnoreCase)) return ModSourceKind.Modrinth;
        // Thunderstore names carry no prefix, so they depend on the stored Source, as does any
        // name without one of the three prefixes.
        return mod.Source;
    }

    public async Task<string?> GetLatestVersionAsync(InstalledMod mod, ModGame? game, CancellationToken ct = default)
    {
        // A null mod returns before any client is built or any request is made.
        if (mod == null) return null;
        try
        {
            // Exceptions from parsing or the network are caught below and returned as null, the
            // same result as an unmatched source.
            return EffectiveSource(mod) switch
            {
                ModSourceKind.NexusMods => await NexusLatestAsync(mod.FullName).ConfigureAwait(false),
                ModSourceKind.Modrinth => await ModrinthLatestAsync(mod.FullName).ConfigureAwait(false),
                ModSourceKind.Thunderstore => await ThunderstoreLatestAsync(mod.FullName, game).ConfigureAwait(false),
                ModSourceKind.Modio => await ModioLatestAsync(mod.FullName, game).ConfigureAwait(false),
                _ => null,
            };
        }
        catch { return null; }
    }

    /// <summary>Published metadata (icon, description) for an installed mod's source listing.</summary>
    public async Task<ModInfo?> GetModInfoAsync(InstalledMod mod, ModGame? game, CancellationToken ct = default)
    {
        if (mod == null) return null;
        try
        {
            return EffectiveSource(mod) switch
            {
                ModSourceKind.NexusMods => await NexusInfoAsync(mod.FullName).ConfigureAwait(false),
                ModSourceKind.Modrinth => await ModrinthInfoAsync(mod.FullName).ConfigureAwait(false),
                ModSourceKind.Thunderstore => await ThunderstoreInfoAsync(mod.FullName, game).ConfigureAwait(false),
                ModSourceKind.Modio => await ModioInfoAsync(mod.FullName, game).ConfigureAwait(false),
                _ => null,
            };
        }
        catch { return null; }
    }

    /// <summary>Latest version for nexus-{domain}-{numericModId}; the FullName splits at the LAST hyphen so a domain with a hyphen still parses.</summary>
    private async Task<string?> NexusLatestAsync(string? fullName)
    {
        // For example, "nexus-skyrim-1234" yields domain "skyrim" and mod id "1234"; a name that
        // does not parse returns null without a request.
        var nexusId = ParseNexusFullName(fullName);
        if (nexusId == null) return null;
        var (domain, modId) = nexusId.Value;
        var src = new NexusSource(_http, _nexusApiKeyOverride);
        return await src.GetLatestVersionAsync(domain, modId).ConfigureAwait(false);
    }

    /// <summary>Recovers the Modrinth project id from the synthetic &quot;modrinth-{project_id}&quot; FullName.</summary>
    private async Task<string?> ModrinthLatestAsync(string? fullName)
    {
        // "modrinth-AbC123" gives the id "AbC123"; a bare "modrinth-" leaves an empty id and
        // returns null without a request.
        if (string.IsNullOrEmpty(fullName) || !fullName.StartsWith("modrinth-", StringComparison.Ordinal)) return null;
        var id = fullName.Substring("modrinth-".Length);
        if (id.Length == 0) return null;
        var src = new ModrinthSource(_http);
        return await src.GetLatestVersionAsync(id).ConfigureAwait(false);
    }

    /// <summary>Thunderstore FullName is "owner-name" (no dot) — match it against the community listing index by FullName.</summary>
    private async Task<string?> ThunderstoreLatestAsync(string? fullName, ModGame? game)
    {
        // The game's Community value selects which index to search, so without a game or a
        // community there is nothing to look up.
        if (string.IsNullOrEmpty(fullName) || game == null || string.IsNullOrWhiteSpace(game.Community)) return null;
        var thunderstore = new ThunderstoreClient(_http, null);
        // The whole community index is fetched on every call and scanned for the first listing
        // whose ItemId equals the FullName exactly, compared case-sensitively.
        var index = await thunderstore.GetIndexAsync(game.Community).ConfigureAwait(false);
        foreach (var listing in index)
            if (listing.ItemId == fullName)
                return string.IsNullOrWhiteSpace(listing.Version) ? null : listing.Version;
        return null;
    }

    /// <summary>mod.io FullName is "modio-{modId}"; the game's domain (or a vendor numeric id) comes from game.SourceRef.</summary>
    private async Task<string?> ModioLatestAsync(string? fullName, ModGame? game)
    {
        // "modio-42" gives the mod id "42", which is sent with the game's SourceRef as the first
        // argument.
        if (string.IsNullOrEmpty(fullName) || !fullName.StartsWith("modio-", StringComparison.Ordinal)) return null;
        var modId = fullName.Substring("modio-".Length);
        if (modId.Length == 0 || game == null || string.IsNullOrWhiteSpace(game.SourceRef)) return null;
        var src = new ModioSource(_http);
        return await src.GetLatestVersionAsync(game.SourceRef, modId).ConfigureAwait(false);
    }

    private async Task<ModInfo?> NexusInfoAsync(string? fullName)
    {
        var nexusId = ParseNexusFullName(fullName);
        if (nexusId == null) return null;
        var (domain, modId) = nexusId.Value;
        var src = new NexusSource(_http, _nexusApiKeyOverride);
        return await src.GetModInfoAsync(domain, modId).ConfigureAwait(false);
    }

    private async Task<ModInfo?> ModrinthInfoAsync(string? fullName)
    {
        if (string.IsNullOrEmpty(fullName) || !fullName.StartsWith("modrinth-", StringComparison.Ordinal)) return null;
        var id = fullName.Substring("modrinth-".Length);
        if (id.Length == 0) return null;
        var src = new ModrinthSource(_http);
        return await src.GetModInfoAsync(id).ConfigureAwait(false);
    }

    private async Task<ModInfo?> ThunderstoreInfoAsync(string? fullName, ModGame? game)
    {
        if (string.IsNullOrEmpty(fullName) || game == null || string.IsNullOrWhiteSpace(game.Community)) return null;
        var thunderstore = new ThunderstoreClient(_http, null);
        var index = await thunderstore.GetIndexAsync(game.Community).ConfigureAwait(false);
        foreach (var listing in index)
        {
            // Only the first listing with an exactly equal ItemId is used; any later duplicates
            // are ignored.
            if (listing.ItemId != fullName) continue;
            // A blank version returns null even when the listing's other fields are filled in.
            if (string.IsNullOrWhiteSpace(listing.Version)) return null;
            return new ModInfo(listing.Version, listing.Name, listing.Summary, listing.Author, listing.PreviewUrl, listing.SourceUrl, listing.Downloads, listing.Score);
        }
        return null;
    }

    private async Task<ModInfo?> ModioInfoAsync(string? fullName, ModGame? game)
    {
        if (string.IsNullOrEmpty(fullName) || !fullName.StartsWith("modio-", StringComparison.Ordinal)) return null;
        var modId = fullName.Substring("modio-".Length);
        if (modId.Length == 0 || game == null || string.IsNullOrWhiteSpace(game.SourceRef)) return null;
        var src = new ModioSource(_http);
        return await src.GetModInfoAsync(game.SourceRef, modId).ConfigureAwait(false);
    }

    /// <summary>
    /// Splits at the last hyphen, so "nexus-mount-and-blade-2-1234" gives domain
    /// "mount-and-blade-2" and mod id "1234". The mod id is not checked to be numeric.
    /// </summary>
    internal static (string domain, string modId)? ParseNexusFullName(string? fullName)
    {
        if (string.IsNullOrEmpty(fullName) || !fullName.StartsWith("nexus-", StringComparison.Ordinal)) return null;
        var rest = fullName.Substring("nexus-".Length);
        var lastHyphen = rest.LastIndexOf('-');
        // A value of -1 (no hyphen) or 0 ("nexus--5", empty domain) is rejected. A hyphen in the
        // last position ("nexus-skyrim-") is also rejected because it leaves an empty id.
        if (lastHyphen <= 0 || lastHyphen >= rest.Length - 1) return null;
        var domain = rest.Substring(0, lastHyphen);
        var modId = rest.Substring(lastHyphen + 1);
        return (domain, modId);
    }
}
