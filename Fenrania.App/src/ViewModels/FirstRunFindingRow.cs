using Fenrania.Core.FirstRun;

namespace Fenrania.App.ViewModels;

/// <summary>
/// One row in the first-run scan-results list — a thin presentation wrapper around a
/// <see cref="FirstRunFinding"/> that exposes its game name and install path for binding.
/// </summary>
public sealed class FirstRunFindingRow(FirstRunFinding finding)
{
    public FirstRunFinding Finding { get; } = finding;

    /// <summary>
    /// The class raises no change notifications, so bindings show these values as they were when
    /// the row was bound.
    /// </summary>
    public string GameName => Finding.GameName;
    public string InstallPath => Finding.InstallPath;

    /// <summary>"Already in your library" for servers already registered; empty otherwise.</summary>
    public string RegisteredTag => Finding.AlreadyRegistered ? "Already in your library" : "";
}
