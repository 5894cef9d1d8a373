namespace Fenrania.Core.App;

/// <summary>What the <see cref="HostingSupervisor"/> starts servers through (the app's view model, which logs and attaches).</summary>
public interface ISupervisedLauncher
{
    void Launch(string id);
    bool IsRunning(string id);
}
