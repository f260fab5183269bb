using System.Globalization;

namespace LanveDex.Core.Config;

/// <summary>Schedule from File.ini.</summary>
public sealed class AgentScheduleSettings
{
    public const string DefaultSyncAt = "23:59";
    public const int DefaultHeartbeatHours = 1;

    public int HeartbeatHours { get; init; } = DefaultHeartbeatHours;
    public TimeSpan SyncTime { get; init; } = new(23, 59, 0);

    /// <summary>A File.ini SyncAt that isn't a time of day falls back to 23:59.</summary>
    public static AgentScheduleSettings FromTenant(TenantConfig config)
    {
        try { return Parse(config.HeartbeatHours, config.SyncAt); }
        catch (FormatException) { return Parse(config.HeartbeatHours, null); }
    }

    /// <summary>
    /// Heartbeat values outside 1 to 24, or null, fall back to 1 hour; SyncAt text that isn't a
    /// time of day throws FormatException.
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

        // Any other input, such as "25:00" or "14h30", is not a time of day.
        throw new FormatException("SyncAt invalido (ex: 23:59).");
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
