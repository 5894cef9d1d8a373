namespace Fenrania.Core.Scheduling;

/// <summary>Next-run math for <see cref="ScheduledTask"/>s. Everything is UTC instants; <see cref="ScheduleTrigger.DailyAt"/>
/// wall-clock times and <see cref="ScheduleTrigger.Days"/> are interpreted in the supplied <see cref="TimeZoneInfo"/>.</summary>
public static partial class ScheduleCalculator
{
    /// <summary>True when the task has a due slot that has passed but not been run yet.</summary>
    public static bool IsDue(ScheduledTask task, DateTime nowUtc, TimeZoneInfo tz) =>
        NextDue(task, AnchorFor(task, nowUtc), tz) is { } due && due <= nowUtc;

    /// <summary>True when a due slot passed more than one cadence interval (or one day, when there is none) ago.</summary>
    public static bool MissedWindow(ScheduledTask task, DateTime nowUtc, TimeZoneInfo tz)
    {
        if (NextDue(task, AnchorFor(task, nowUtc), tz) is not { } due || due > nowUtc) return false;
        // The grace is the cadence length; tasks without one get one day.
        var grace = task.Trigger.Every ?? TimeSpan.FromDays(1);
        return nowUtc - due > grace;
    }

    /// <summary>Never-run tasks anchor just before <paramref name="nowUtc"/> so a Daily slot due today still fires (catch-up).</summary>
    private static DateTime AnchorFor(ScheduledTask task, DateTime nowUtc) => task.LastRunUtc ?? nowUtc.AddTicks(-1);

    /// <summary>Next slot strictly after <paramref name="afterUtc"/>, aligned to the <paramref name="every"/> cadence
    /// anchored at <paramref name="lastRunUtc"/> (or <paramref name="afterUtc"/> when never run).</summary>
    private static DateTime NextEveryDue(TimeSpan every, DateTime? lastRunUtc, DateTime afterUtc)
    {
        // A never-run task is due at the anchor itself, i.e. one tick before now, so it fires at
        // once.
        if (lastRunUtc is null) return afterUtc;
        var next = lastRunUtc.Value + every;
        if (next > afterUtc) return next;
        // Whole intervals skipped past afterUtc; e.g. last 00:00, every 1h, after 03:30 gives next
        // 01:00, steps 3, result 04:00.
        var steps = (afterUtc - next).Ticks / every.Ticks + 1;
        return next + TimeSpan.FromTicks(every.Ticks * steps);
    }

    /// <summary>Next <paramref name="days"/> occurrence of <paramref name="at"/> (wall-clock in <paramref name="tz"/>)
    /// strictly after <paramref name="afterUtc"/>; null days = every day. Up to 9 days ahead covers DST gaps/long weekend lists.</summary>
    private static DateTime? NextDailyDue(TimeOnly at, DayOfWeek[]? days, DateTime afterUtc, TimeZoneInfo tz)
    {
        // An empty list is treated like null, meaning every day.
        var allowed = days is { Length: > 0 } ? new HashSet<DayOfWeek>(days) : null;
        var afterLocal = TimeZoneInfo.ConvertTimeFromUtc(afterUtc, tz);
        // Nine local dates, today included; if no slot is found the result is null and the task
        // never comes due.
        for (var i = 0; i <= 8; i++)
        {
            var day = afterLocal.Date.AddDays(i);
            if (allowed != null && !allowed.Contains(day.DayOfWeek)) continue;
            var utc = LocalToUtc(day + at.ToTimeSpan(), tz);
            // A slot equal to afterUtc is not accepted, keeping it strictly after.
            if (utc > afterUtc) return utc;
        }
        return null;
    }

    /// <summary>Local wall-clock to UTC, resolving the two DST-transition edge cases that <see cref="TimeZoneInfo.ConvertTimeToUtc(DateTime, TimeZoneInfo)"/> handles inconsistently.</summary>
    private static DateTime LocalToUtc(DateTime local, TimeZoneInfo tz)
    {
        var unspecified = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        if (tz.IsInvalidTime(unspecified)) // spring-forward gap: no such local instant, skip past the transition
        {
            // The offset from the day before is the pre-transition one, so the missing time maps
            // just past the jump.
            var offset = tz.GetUtcOffset(unspecified.AddDays(-1));
            return DateTime.SpecifyKind(unspecified - offset, DateTimeKind.Utc);
        }
        if (tz.IsAmbiguousTime(unspecified)) // fall-back repeat: take the earlier (DST) instant
        {
            // The larger offset is the DST one, giving the earlier of the two UTC instants.
            var earliest = tz.GetAmbiguousTimeOffsets(unspecified).Max();
            return DateTime.SpecifyKind(unspecified - earliest, DateTimeKind.Utc);
        }
        return TimeZoneInfo.ConvertTimeToUtc(unspecified, tz);
    }
}
