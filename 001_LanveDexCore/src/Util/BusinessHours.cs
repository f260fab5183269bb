/*
 * Counts elapsed hours between two instants by adding each weekday's share and skipping Saturdays
 * and Sundays whole.
 */
namespace LanveDex.Core.Util;

public static class BusinessHours
{
    /// <summary>Hours elapsed on Monday–Friday between two instants (pauses on weekends).</summary>
    public static double HoursSince(DateTime since, DateTime until)
    {
        if (until <= since)
            return 0.0;

        double hours = 0;
        var cursor = since;
        while (cursor < until)
        {
            // A weekend cursor jumps to the next midnight. For example, Friday 18:00 to Monday
            // 06:00 counts Friday's 6 hours plus Monday's 6, about 12.
            if (cursor.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
            {
                cursor = cursor.Date.AddDays(1);
                continue;
            }

            var dayEnd = cursor.Date.AddDays(1).AddTicks(-1);
            var segmentEnd = dayEnd <= until ? dayEnd : until;
            hours += (segmentEnd - cursor).TotalHours;
            cursor = cursor.Date.AddDays(1);
        }

        return hours;
    }
}
