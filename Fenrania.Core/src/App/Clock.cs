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

/// <summary>Whether the supervisor keeps a server always on (Green) or leaves it alone (Red); stored on the entry.</summary>
public enum HostingState
{
    Red,
    Green,
}
