/*
 * Turns a schedule trigger into a short label for the task list. Describe checks the interval
 * first, so a trigger with both Every and DailyAt set is shown as an interval.
 */
namespace Fenrania.Core.Scheduling;

/// <summary>Human-readable summary of a trigger for the task list ("Daily at 04:00", "Every 6 hours", "Mon, Fri at 03:00").</summary>
public static class ScheduleText
{
    private static readonly DayOfWeek[] WeekOrder =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
    ];

    public static string Describe(ScheduleTrigger trigger)
    {
        if (trigger.Every is { } every)
        {
            return DescribeEvery(every);
        }
        if (trigger.DailyAt is { } at)
        {
            return DescribeDaily(at, trigger.Days);
        }
        return "No schedule";
    }

    private static string DescribeEvery(TimeSpan every)
    {
        // Only whole-hour intervals are shown in hours: 6 hours gives "Every 6 hours", while 90
        // minutes leaves a remainder and gives "Every 90 minutes".
        if (every.Ticks % TimeSpan.TicksPerHour == 0)
        {
            var hours = (int)every.TotalHours;
            return $"Every {hours} hour{(hours == 1 ? "" : "s")}";
        }
        // The cast truncates, so 90.5 minutes shows as 90.
        var minutes = (int)every.TotalMinutes;
        return $"Every {minutes} minute{(minutes == 1 ? "" : "s")}";
    }

    private static string DescribeDaily(TimeOnly at, DayOfWeek[]? days)
    {
        // 24-hour format with leading zeros, so 4 AM shows as "04:00".
        var time = at.ToString("HH:mm");
        // With no days, or all seven distinct days, the text is "Daily"; duplicates don't count
        // towards the seven.
        if (days == null || days.Length == 0 || days.Distinct().Count() >= 7)
        {
            return "Daily at " + time;
        }
        var set = new HashSet<DayOfWeek>(days);
        // Days follow the Monday-first WeekOrder, whatever their stored order, and the set drops
        // repeats: [Fri, Mon, Fri] gives "Mon, Fri at …".
        var ordered = WeekOrder.Where(set.Contains).Select(Abbreviate);
        return string.Join(", ", ordered) + " at " + time;
    }

    /// <summary>
    /// Sunday has no arm of its own and comes from the default case.
    /// </summary>
    private static string Abbreviate(DayOfWeek d) => d switch
    {
        DayOfWeek.Monday => "Mon",
        DayOfWeek.Tuesday => "Tue",
        DayOfWeek.Wednesday => "Wed",
        DayOfWeek.Thursday => "Thu",
        DayOfWeek.Friday => "Fri",
        DayOfWeek.Saturday => "Sat",
        _ => "Sun"
    };
}
