using Fenrania.Core.Storage;

namespace Fenrania.App.Services;

/// <summary>Moves the data folder from its legacy place (roaming AppData) to the current one.</summary>
public static class DataMigration
{
    /// <summary>
    /// Runs once, before the data folder is locked: only when the legacy folder exists and the
    /// current one does not, so data already in the current place is never overwritten. A failure
    /// is logged and startup goes on with the current folder.
    /// </summary>
    public static void MigrateLegacyDataDir()
    {
        try
        {
            var current = ServerStore.DefaultDataDir();
            var legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fenrania");
            if (string.Equals(Path.GetFullPath(legacy), Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase)) return;
            if (!Directory.Exists(legacy) || Directory.Exists(current)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(current)!);
            Directory.Move(legacy, current);
        }
        catch (Exception ex)
        {
            CrashLog.Write("Moving the legacy data folder", ex);
        }
    }
}
