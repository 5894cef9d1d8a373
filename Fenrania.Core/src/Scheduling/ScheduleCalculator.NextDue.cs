namespace Fenrania.Core.Scheduling;

public static partial class ScheduleCalculator
{
    /// <summary>The task's next slot strictly after <paramref name="afterUtc"/> (the first one at once for a never-run
    /// interval task, and today's slot for a never-run daily task); null when the trigger sets neither an interval nor a daily time.</summary>
    public static DateTime? NextDue(ScheduledTask task, DateTime afterUtc, TimeZoneInfo tz) => task.Trigger switch
    {
        { Every: { } every } => NextEveryDue(every, task.LastRunUtc, afterUtc),
        // A never-run task's anchor moves with the clock, so it looks from the start of its local day: today's slot
        // still comes due (catch-up) instead of sliding to the next day at every tick.
        { DailyAt: { } at } => NextDailyDue(at, task.Trigger.Days,
            task.LastRunUtc is null ? LocalToUtc(TimeZoneInfo.ConvertTimeFromUtc(afterUtc, tz).Date, tz).AddTicks(-1) : afterUtc, tz),
        _ => null,
    };
}
