using System.Globalization;
using System.Text.RegularExpressions;

namespace LanveDex.Core.Config;

/// <summary>Schedule from File.ini.</summary>
public sealed class AgentScheduleSettings
{
    public const string DefaultSyncAt = "23:59";
    public const int DefaultHeartbeatHours = 1;

    public int HeartbeatHours { get; init; } = DefaultHeartbeatHours;
    public TimeSpan SyncTime { get; init; } = new(23, 59, 0);

    public static AgentScheduleSettings FromTenant(TenantConfig config)
        => Parse(config.HeartbeatHours, config.SyncAt);

    /// <summary>
    /// Heartbeat values outside 1 to 24, or null, fall back to 1 hour.
    /// </summary>
    public static AgentScheduleSettings Parse(int? heartbeatHours, string? syncAt)
    {
        var hours = heartbeatHours is > 0 and <= 24 ? heartbeatHours.Value : DefaultHeartbeatHours;
        return new AgentScheduleSettings
        {
            HeartbeatHours = hours,
            SyncTime = ParseSyncTime(syncAt)
        };
    }

    public static TimeSpan ParseSyncTime(string? syncAt)
    {
        var raw = (syncAt ?? DefaultSyncAt).Trim();
        // Exact formats are tried first. "9:5" is accepted as 09:05:00.
        if (TimeSpan.TryParseExact(raw, ["h\\:m\\:s", "hh\\:mm\\:ss", "h\\:m", "hh\\:mm"],
                CultureInfo.InvariantCulture, out var exact))
            return exact;

        // Fallback pattern, for example "7:30:15". Hours up to 99 pass the regex, so "25:00"
        // becomes 1 day 1 hour, not the default. Any other input gives 23:59.
        var m = Regex.Match(raw, @"^(\d{1,2}):(\d{2})(?::(\d{2}))?$");
        if (!m.Success)
            return new TimeSpan(23, 59, 0);

        var h = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        var mi = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        var s = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
        return new TimeSpan(h, mi, s);
    }

    /// <summary>
    /// Seconds are shown only when they are nonzero, so 23:59:00 is displayed as "23:59".
    /// </summary>
    public string SyncAtDisplay => SyncTime.ToString(SyncTime.Seconds > 0 ? @"hh\:mm\:ss" : @"hh\:mm",
        CultureInfo.InvariantCulture);

    public string DescribeForUi()
    {
        var hb = HeartbeatHours == 1 ? "1h" : $"{HeartbeatHours}h";
        return $"Heartbeat cada {hb}, sync diario as {SyncAtDisplay}";
    }
}
