using Fenrania.Core.Query;

namespace Fenrania.Core.Mods;

/// <summary>
/// Downloads the mods the store asks for, one at a time in request order, into
/// {dataDir}/mods/staged/{server}/, hands each zip to the stager and records it in the downloads
/// ledger. The mod is installed later, when the user confirms it for its server.
/// </summary>
public sealed class ModDownloadQueue
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);
    private readonly IModStager _stager;
    private readonly IHttpGet _http;
    private readonly string _stageDir;
    private readonly ModDownloadHistory _history;
    // One download at a time keeps a burst of clicks from saturating the connection.
    private readonly SemaphoreSlim _one = new(1, 1);

    public ModDownloadQueue(IModStager stager, string dataDir, IHttpGet? http = null)
    {
        _stager = stager;
        _http = http ?? new HttpGet();
        _stageDir = Path.Combine(dataDir, "mods", "staged");
        _history = new ModDownloadHistory(dataDir);
    }

    /// <summary>The downloads ledger this queue writes; the window reads and clears the same instance, so its lock covers both.</summary>
    public ModDownloadHistory History => _history;

    /// <summary>Queues a download; the task ends when it is staged, or fails with the reason.</summary>
    public async Task Enqueue(ModDownloadRequest request)
    {
        var listing = request.Listing;
        await _one.WaitAsync().ConfigureAwait(false);
        try
        {
            var url = await ResolveUrlAsync(request).ConfigureAwait(false)
                      ?? throw new InvalidOperationException("No download is offered for " + listing.Name + ".");
            var bytes = await _http.GetBytesAsync(url, null, Timeout).ConfigureAwait(false)
                        ?? throw new InvalidOperationException("Download failed: " + listing.Name + ".");
            var dir = Path.Combine(_stageDir, ModPathSafety.SanitizeName(request.ServerId));
            Directory.CreateDirectory(dir);
            var zip = Path.Combine(dir, ModPathSafety.SanitizeName(listing.ItemId + "-" + listing.Version) + ".zip");
            await File.WriteAllBytesAsync(zip, bytes).ConfigureAwait(false);
            _stager.Stage(request, zip);
            _history.Append(Entry(request, null));
        }
        catch (Exception ex)
        {
            _history.Append(Entry(request, ex.Message));
            throw;
        }
        finally { _one.Release(); }
    }

    private static ModDownloadHistoryEntry Entry(ModDownloadRequest request, string? error) =>
        new(request.ServerId, request.ServerName, request.Listing.Name, request.Listing.ItemId, request.Listing.Version, request.Listing.Source, DateTime.UtcNow, error);

    /// <summary>Thunderstore and mod.io listings carry their file link; Modrinth and Nexus are asked for it.</summary>
    private async Task<string?> ResolveUrlAsync(ModDownloadRequest request)
    {
        var listing = request.Listing;
        if (!string.IsNullOrEmpty(listing.DownloadUrl)) return listing.DownloadUrl;
        var id = listing.ItemId[(listing.ItemId.IndexOf('-') + 1)..];
        switch (listing.Source)
        {
            case ModSourceKind.Modrinth:
                return await new ModrinthSource(_http).ResolveDownloadUrlAsync(id).ConfigureAwait(false);
            case ModSourceKind.Modio:
                return await new ModioSource(_http).ResolveDownloadUrlAsync(request.Game.SourceRef, id).ConfigureAwait(false);
            case ModSourceKind.NexusMods:
                return ModUpdateChecker.ParseNexusFullName(listing.ItemId) is { } nexus
                    ? await new NexusSource(_http).ResolveDownloadUrlAsync(nexus.domain, nexus.modId).ConfigureAwait(false)
                    : null;
            default:
                return null;
        }
    }
}
