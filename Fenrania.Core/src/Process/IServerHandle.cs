namespace Fenrania.Core.Process;

/// <summary>Control of one running game-server process, launched by this app or re-attached after a restart.</summary>
public interface IServerHandle
{
    /// <summary>False for a re-attached process: its standard input belongs to the session that started it.</summary>
    bool HasStdin { get; }
    /// <summary>CPU use since the previous reading, as a percentage of the whole machine.</summary>
    double CpuPercent { get; }
    long WorkingSetBytes { get; }
    /// <summary>When the process started; null if the system would not say.</summary>
    DateTimeOffset? StartedAtUtc { get; }
    /// <summary>Each line the server prints (stdout and stderr); earlier lines are replayed to a late subscriber.</summary>
    event Action<string>? OutputLine;
    /// <summary>Raised once when the process ends; a subscriber added after that is called at once.</summary>
    event Action? Exited;
    /// <summary>Writes one console line to the server's standard input.</summary>
    void SendLine(string line);
}
