namespace Fenrania.Core.Scheduling;

public sealed partial class ScheduleStore
{
    /// <summary>Refuses a task the scheduler could not run, before it is stored.</summary>
    private static void Validate(ScheduledTask task)
    {
        if (string.IsNullOrWhiteSpace(task.ServerId))
            throw new ArgumentException("A schedule needs a server.");
        // Every wins over DailyAt (see NextDue); a zero or negative interval would never advance.
        if (task.Trigger.Every is { } every ? every <= TimeSpan.Zero : task.Trigger.DailyAt is null)
            throw new ArgumentException("A schedule needs a positive interval or a time of day.");
        if (task.Action == ScheduledActionKind.ConsoleCommand && string.IsNullOrWhiteSpace(task.CommandText))
            throw new ArgumentException("A console-command schedule needs a command.");
    }
}
