namespace Fenrania.Core.Mods;

/// <summary>One search or paging request to a mod source.</summary>
public sealed record ModQuery(string? Text = null, ModSortKey Sort = ModSortKey.Popularity, string? Category = null, int Page = 0);

/// <summary>One page of listings; Page is zero-based.</summary>
public sealed record ModPage(IReadOnlyList<ModListing> Items, int Total, int Page, int PageSize, bool HasMore);

/// <summary>A mod as a source lists it. ItemId is the key an install is recorded under
/// ("modrinth-{id}", "modio-{id}", "nexus-{domain}-{id}", Thunderstore "Owner-Name").</summary>
public sealed record ModListing(string ItemId, string Name, string Author, string Summary, string PreviewUrl,
    string SourceUrl, string DownloadUrl, string Version, int Score, long Downloads, DateTime UpdatedUtc,
    bool NsfwFlag, IReadOnlyList<string> CategoryTags, IReadOnlyList<string> PreviewUrls, ModSourceKind Source);

/// <summary>Published metadata of one mod, read for an installed mod's update check.</summary>
public sealed record ModInfo(string Version, string Name, string Summary, string Author, string ImageUrl,
    string SourceUrl, long Downloads, int Rating = 0);

/// <summary>A mod installed for one server, as its manifest records it. Files are relative to
/// InstallBaseDir; a folder install records neither and is handled by name.</summary>
public sealed record InstalledMod(string FullName, string Version, bool Enabled, string Origin, string? InstallBaseDir,
    IReadOnlyList<string>? Files, string Name = "", ModSourceKind? Source = null, string PackageUrl = "", string IconUrl = "",
    string Description = "", string Author = "", long Downloads = 0, int Rating = 0);

/// <summary>An archive's layout; proxy DLLs and pak files go flat into their folder, the rest in a per-mod folder.</summary>
public sealed record ModClassification(ModLayout Layout, bool SupportsVnp)
{
    public static ModClassification Generic { get; } = new(ModLayout.Generic, false);

    public bool Flatten => Layout is ModLayout.ProxyDll or ModLayout.Pak;
}

/// <summary>The folders an install may write to; a null sidecar falls back to GenericModsDir.</summary>
public sealed record ModInstallContext(string GenericModsDir, string? BinariesDir, string? PakModsDir, string? Ue4ssModsDir);

/// <summary>Where a game's mods go and which loader they need.</summary>
public sealed record ModTarget(string ModsDir, ModLoaderKind Loader, string? BepInExPackFullName);

/// <summary>One finished (or failed) download in the downloads ledger.</summary>
public sealed record ModDownloadHistoryEntry(string ServerId, string ServerName, string Title, string FullName,
    string Version, ModSourceKind Source, DateTime FinishedUtc, string? Error = null);

/// <summary>A mod the user chose to download for one server.</summary>
public sealed record ModDownloadRequest(string ServerId, string ServerName, ModGame Game, ModListing Listing);

/// <summary>A searchable mod site.</summary>
public interface IModSearchSource
{
    ModSourceKind Kind { get; }

    Task<ModPage> SearchAsync(string gameRef, ModQuery query);
}

/// <summary>Takes a downloaded mod zip until the user installs it (the app's main window).</summary>
public interface IModStager
{
    void Stage(ModDownloadRequest request, string zipPath);
}
