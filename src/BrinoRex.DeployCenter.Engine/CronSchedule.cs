using Cronos;

namespace BrinoRex.DeployCenter.Engine;

/// <summary>Five-field cron schedules (minute hour day month weekday), evaluated in UTC.</summary>
public static class CronSchedule
{
    /// <summary>First occurrence strictly after <paramref name="from"/>; false for a blank, invalid or never-occurring expression.</summary>
    public static bool TryGetNextOccurrence(string? expression, DateTimeOffset from, out DateTimeOffset next)
    {
        next = default;
        if (string.IsNullOrWhiteSpace(expression)
            || !CronExpression.TryParse(expression.Trim(), CronFormat.Standard, out var cron)
            || cron.GetNextOccurrence(from, TimeZoneInfo.Utc) is not { } occurrence)
        {
            return false;
        }

        next = occurrence;
        return true;
    }
}
