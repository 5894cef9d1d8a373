namespace Fenrania.Core.App;

/// <summary>The time source, so schedules, backups and watchdogs can be tested with a fixed clock.</summary>
public interface IClock
{
    DateTime UtcNow { get; }
}

/// <summary>The machine's clock.</summary>
public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}

/// <summary>Whether a server is ready to host: Red until its boot is confirmed.</summary>
public enum HostingState
{
    Red,
}
