namespace Fenrania.Core.App;

/// <summary>A backup folder as the restore picker lists it: its name (the backup id) and full path.</summary>
public sealed record BackupInfo(string Label, string Path);
