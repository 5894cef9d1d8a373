using Fenrania.Core.Steam;

namespace Fenrania.Core.Mods;

/// <summary>Downloads a Steam Workshop item with SteamCMD and copies it into a server's mods folder,
/// recorded in the manifest as "workshop-{id}" like any other mod.</summary>
public sealed class WorkshopInstaller
{
    private readonly SteamCmd _steamCmd;
    private readonly ModInstaller _installer = new();

    public WorkshopInstaller(SteamCmd steamCmd) => _steamCmd = steamCmd;

    public void Install(int workshopAppId, string publishedFileId, string modsDir, ModManifest manifest, string serverId,
        Action<string>? onOutputLine = null)
    {
        _steamCmd.DownloadWorkshopItem(workshopAppId, publishedFileId, onOutputLine);
        // SteamCMD's exit code is not trusted on its own; the item counts as downloaded once its folder exists.
        var content = _steamCmd.WorkshopContentPath(workshopAppId, publishedFileId);
        if (!Directory.Exists(content))
            throw new InvalidOperationException("Workshop item " + publishedFileId + " did not download.");
        var name = "workshop-" + publishedFileId;
        _installer.InstallFromFolder(modsDir, name, content, manifest, serverId, "workshop", name);
    }
}
