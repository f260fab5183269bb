/*
 * Runs rclone lsjson recursively over files only and turns its JSON array into a case-insensitive
 * map from forward-slash path to size, together with the total bytes and the file count.
 */
using System.Text.Json;
using LanveDex.Core.Rclone;

namespace LanveDex.Core.Offsite;

public static class RcloneFileMap
{
    public static async Task<(bool Ok, Dictionary<string, long> Files, long Bytes, int FileCount, string? Error)> ListRecursiveAsync(
        RcloneRunner rclone,
        string remotePath,
        CancellationToken ct = default)
    {
        // --no-mimetype and --no-modtime skip metadata that is not needed here
        var (code, stdout, stderr) = await rclone.RunCliAsync(
            ["lsjson", remotePath, "--recursive", "--files-only", "--no-mimetype", "--no-modtime"], ct);
        // A nonzero exit code and blank stdout both count as failure. The message is the exit code
        // plus the combined output.
        if (code != 0 || string.IsNullOrWhiteSpace(stdout))
        {
            var tail = (stdout + stderr).Trim();
            // The error text is capped at 180 characters of stdout and stderr.
            if (tail.Length > 180) tail = tail[..180];
            return (false, new(), 0, 0, $"rclone lsjson failed ({code}) {tail}".Trim());
        }

        var files = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        long bytes = 0;
        try
        {
            using var doc = JsonDocument.Parse(stdout);
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // Path is preferred and Name is the fallback. An entry that has neither, or only
                // blank values, is skipped.
                var path = item.TryGetProperty("Path", out var p) ? p.GetString() : item.TryGetProperty("Name", out var n) ? n.GetString() : null;
                if (string.IsNullOrWhiteSpace(path)) continue;
                path = path.Replace('\\', '/').TrimStart('/');
                // An entry with no Size counts as 0 bytes.
                var size = item.TryGetProperty("Size", out var s) ? s.GetInt64() : 0L;
                files[path] = size;
                bytes += size;
            }
        }
        catch (Exception ex)
        {
            // Invalid JSON, or a root that is not an array, gives a failed tuple carrying the
            // exception message.
            return (false, new(), 0, 0, ex.Message);
        }

        return (true, files, bytes, files.Count, null);
    }
}
