namespace Fenrania.Core.App;

/// <summary>Installed vs latest version of a server; <see cref="Latest"/> is null when no lookup was made or it failed.</summary>
public sealed record VersionStatus(string Installed, string? Latest, bool UpdateAvailable);

/// <summary>A server's version status plus its remote icon hash, from one lookup.</summary>
public sealed record RemoteInfo(VersionStatus Version, string? IconHash);
