namespace Fenrania.Core.Scheduling;

/// <summary>One scheduled action on one server, as stored in schedules.json.</summary>
public sealed record ScheduledTask
{
    /// <summary>Blank until <see cref="ScheduleStore.Add"/> assigns one.</summary>
    public string Id { get; init; } = "";
    public string ServerId { get; init; } = "";
    public string Name { get; init; } = "";
    public ScheduledActionKind Action { get; init; }
    public ScheduleTrigger Trigger { get; init; } = new();
    /// <summary>The line sent for <see cref="ScheduledActionKind.ConsoleCommand"/>.</summary>
    public string? CommandText { get; init; }
    public bool Enabled { get; init; } = true;
    /// <summary>Run a slot that passed while the app was closed, instead of skipping it.</summary>
    public bool RunIfMissed { get; init; }
    public bool SkipIfPlayersOnline { get; init; }
    /// <summary>Minutes before a restart or stop at which players are warned; null = 15, 5, 1.</summary>
    public int[]? WarnMinutes { get; init; }
    public DateTime? LastRunUtc { get; init; }
    public string? LastResult { get; init; }
}

/// <summary>When a task comes due: every <see cref="Every"/>, or daily at <see cref="DailyAt"/> on <see cref="Days"/> (null = every day).</summary>
public sealed record ScheduleTrigger
{
    public TimeSpan? Every { get; init; }
    /// <summary>Wall-clock time in the scheduler's time zone.</summary>
    public TimeOnly? DailyAt { get; init; }
    public DayOfWeek[]? Days { get; init; }
}

/// <summary>What a scheduled task does to its server.</summary>
public enum ScheduledActionKind
{
    Restart,
    Start,
    Stop,
    Backup,
    Update,
    ConsoleCommand,
}

/// <summary>What the scheduler needs from the app to act on a server; <see cref="App.AppControllerSchedulerHost"/> is the real one.</summary>
public interface ISchedulerHost
{
    Task RestartAsync(string serverId);
    Task StartAsync(string serverId);
    Task StopAsync(string serverId);
    Task BackupAsync(string serverId);
    Task UpdateAsync(string serverId);
    Task ConsoleAsync(string serverId, string? command);
    /// <summary>Tells the server's players something (the pre-restart warnings).</summary>
    Task AnnounceAsync(string serverId, string message);
    /// <summary>Players on the server now; null when that can't be told.</summary>
    int? PlayersOnline(string serverId);
    void Log(string serverId, string message);
}
