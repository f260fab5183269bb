/*
 * Reads an rclone JSON log, one object per line, into lists of file names grouped by what rclone
 * did or planned to do with them. Parse drives both the dry-run counts and the error text, and
 * FirstError builds on it, then falls back to a backward scan of the raw log. Parse leaves out
 * plain-text lines and lines without an object field, and skips malformed JSON.
 */
using System.Text.Json;

namespace LanveDex.Core.Rclone;

/// <summary>
/// Each list holds object paths in log order and can hold duplicates, so callers apply Distinct.
/// One line can land both in Errors and in one outcome list.
/// </summary>
public sealed class RcloneLogPlan
{
    public List<string> ToTransfer { get; } = [];
    public List<string> ToDelete { get; } = [];
    public List<string> Copied { get; } = [];
    public List<string> Deleted { get; } = [];
    public List<string> Unchanged { get; } = [];
    public List<string> Errors { get; } = [];
}

public static class RcloneLogParser
{
    public static RcloneLogPlan Parse(string logFile)
    {
        // A missing log yields an empty plan rather than an error.
        var plan = new RcloneLogPlan();
        if (!File.Exists(logFile))
            return plan;

        foreach (var line in File.ReadLines(logFile))
        {
            if (!line.StartsWith('{'))
                continue;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                var level = root.TryGetProperty("level", out var lv) ? lv.GetString() : "";
                var msg = root.TryGetProperty("msg", out var m) ? m.GetString() ?? "" : "";
                var obj = root.TryGetProperty("object", out var o) ? o.GetString() ?? "" : "";
                // Entries with no object, such as stats or summary lines, are not counted in any
                // list.
                if (string.IsNullOrWhiteSpace(obj))
                    continue;

                if (level is "error" or "critical" or "fatal")
                    plan.Errors.Add($"{obj} : {msg}");

                // A dry-run match ("Skipped copy as --dry-run is set") goes to ToTransfer and a
                // real copy ("Copied (new)", "Copied (replaced existing)") to Copied.
                if (msg.Contains("Need to transfer", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("Skipped copy as --dry-run", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("Copied (", StringComparison.OrdinalIgnoreCase))
                {
                    // Because this is an else-if chain, the first matching pattern wins, so a
                    // message that mentions both copying and deletion is counted only as a copy.
                    if (msg.Contains("dry run", StringComparison.OrdinalIgnoreCase) || msg.Contains("--dry-run", StringComparison.OrdinalIgnoreCase))
                        plan.ToTransfer.Add(obj);
                    else
                        plan.Copied.Add(obj);
                }
                else if (msg.Contains("Deleted (dry run)", StringComparison.OrdinalIgnoreCase) ||
                         msg.Contains("Skipped delete as --dry-run", StringComparison.OrdinalIgnoreCase))
                    plan.ToDelete.Add(obj);
                else if (msg.Contains("Deleted", StringComparison.OrdinalIgnoreCase) &&
                         !msg.Contains("dry run", StringComparison.OrdinalIgnoreCase))
                    plan.Deleted.Add(obj);
                else if (msg.Contains("Unchanged", StringComparison.OrdinalIgnoreCase))
                    plan.Unchanged.Add(obj);
            }
            catch
            {
                // skip malformed lines
            }
        }

        return plan;
    }

    /// <summary>
    /// Gives up to three distinct object errors, otherwise the newest error message (or rclone's
    /// plain-text fatal error) among the last 80 lines, otherwise null.
    /// </summary>
    public static string? FirstError(string logFile)
    {
        var plan = Parse(logFile);
        if (plan.Errors.Count > 0)
            return string.Join(" | ", plan.Errors.Distinct().Take(3));

        // Only reached when there are no object errors; here a missing file returns a fixed
        // message instead of null.
        if (!File.Exists(logFile))
            return "Rclone log missing";

        // Newest lines come first. Parse has already taken every error with an object, so this
        // scan mainly finds object-less errors and rclone's plain-text output.
        foreach (var line in File.ReadLines(logFile).Reverse().Take(80))
        {
            // rclone prints a fatal error ("Failed to create file system ... 530 ...") as plain text.
            if (!line.StartsWith('{') && line.Contains("Failed to", StringComparison.Ordinal))
                return line;
            if (!line.StartsWith('{'))
                continue;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                var level = root.TryGetProperty("level", out var lv) ? lv.GetString() : "";
                if (level is "error" or "critical" or "fatal" &&
                    root.TryGetProperty("msg", out var m))
                    return m.GetString();
            }
            catch
            {
                // skip
            }
        }

        return null;
    }
}
