namespace Fenrania.App.ViewModels;

/// <summary>How a server's installed build compares with the latest one its source offers.</summary>
public enum VersionBadge
{
    /// <summary>No latest version known (not checked yet, or the source gives none).</summary>
    Unknown,
    UpToDate,
    UpdateAvailable,
}
