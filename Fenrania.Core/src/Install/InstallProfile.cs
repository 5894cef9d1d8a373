using Fenrania.Core.Config;
using Fenrania.Core.Data;
using Fenrania.Core.Models;

namespace Fenrania.Core.Install;

/// <summary>
/// What an install holds, as <see cref="InstallScanner"/> found it: how it launches, its config files with their keys,
/// its data assets, and the fingerprint paths whose loss means the profile is stale.
/// </summary>
public sealed record InstallProfile(string ServerId, LaunchSpec Launch, IReadOnlyList<ConfigFileInfo> ConfigFiles,
    IReadOnlyList<DataAsset> Assets, IReadOnlyList<DataPath> Fingerprint, DateTime ScannedUtc, ProfileSource Source);

/// <summary>How a profile was made: a static scan, a priming run that ended normally, or one whose server crashed.</summary>
public enum ProfileSource { Static, FromPrime, Crashed }

/// <summary>The launch recorded in a profile: executable (install-relative), its working folder and arguments.</summary>
public sealed record LaunchSpec(string Exe, string WorkingDir, string Args);

/// <summary>One config file of an install, its format and keys; <see cref="Curated"/> when the game's data profile names it.</summary>
public sealed record ConfigFileInfo(DataPath Location, ConfigFormat Format, IReadOnlyList<ConfigKey> Keys, bool Curated = false);

/// <summary>One key of a config file with its value as read and the field type its text suggests.</summary>
public sealed record ConfigKey(string Key, string Value, ConfigFieldType InferredType);

/// <summary>The outcome of a fingerprint check.</summary>
public sealed record FingerprintResult(FingerprintStatus Status);

/// <summary>
/// Ok, or what is missing: the recorded server executable (<see cref="MissingExe"/>, and <see cref="ServerMissing"/> when
/// it is the fingerprint's executable path), or another fingerprinted config/save path (<see cref="Mismatch"/>).
/// </summary>
public enum FingerprintStatus { Ok, MissingExe, ServerMissing, Mismatch }

/// <summary>Reports when config files last changed under watched folders, for priming.</summary>
public interface IConfigEventSource
{
    DateTime? LastEventUtc { get; }
    void Start(IReadOnlyList<string> watchDirs);
    void Stop();
}

/// <summary>Starts and stops the server being primed and tells whether it has exited.</summary>
public interface IPrimeLauncher
{
    bool HasExited { get; }
    void Launch(ServerEntry entry);
    void StopServer(ServerEntry entry);
}
