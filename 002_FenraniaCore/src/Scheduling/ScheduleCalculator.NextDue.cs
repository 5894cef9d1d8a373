namespace Fenrania.Core.Scheduling;

public static partial class ScheduleCalculator
{
    /// <summary>The task's next slot strictly after <paramref name="afterUtc"/> (the first one at once for a never-run
    /// interval task); null when the trigger sets neither an interval nor a daily time.</summary>
    public static DateTime? NextDue(ScheduledTask task, DateTime afterUtc, TimeZoneInfo tz) => task.Trigger switch
    {
        { Every: { } every } => NextEveryDue(every, task.LastRunUtc, afterUtc),
        { DailyAt: { } at } => NextDailyDue(at, task.Trigger.Days, afterUtc, tz),
        _ => null,
    };
}
