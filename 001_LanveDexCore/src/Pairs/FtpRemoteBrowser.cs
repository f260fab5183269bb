using System.Text.RegularExpressions;
using LanveDex.Core.Config;
using LanveDex.Core.Rclone;

namespace LanveDex.Core.Pairs;

public static class FtpRemoteBrowser
{
    /// <summary>
    /// Lists only the immediate subfolders of path on the NAS remote, sorted and case-insensitively
    /// deduplicated; throws when rclone exits non-zero.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ListDirectoriesAsync(TenantConfig config, RcloneRunner rclone, string path, CancellationToken ct = default)
    {
        await rclone.ConfigureNasRemoteAsync(config, ct);
        var remote = RemotePathHelper.FormatRemotePath(path);
        // A root path maps to the bare remote name; any other path drops its slashes so "/a/b/"
        // becomes "FENVANOR_NAS:a/b".
        var fsTarget = remote == "/" ? "FENVANOR_NAS:" : $"FENVANOR_NAS:{remote.TrimStart('/').TrimEnd('/')}";
        var (code, stdout, stderr) = await rclone.RunCliAsync(["lsd", fsTarget, "--max-depth", "1"], ct);
        // rclone's trimmed stderr is the message, or a fixed text when that is empty.
        if (code != 0)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(stderr) ? "rclone lsd failed" : stderr.Trim());

        var dirs = new List<string>();
        foreach (var line in stdout.Split('\n'))
        {
            var t = line.Trim();
            // Lines ending in ';' are skipped along with blank ones.
            if (t.Length == 0 || t.EndsWith(';')) continue;
            // Rows that start with a size and a yyyy-MM-dd date take the whole name after the size,
            // date, time and count columns, spaces included.
            if (Regex.Match(t, @"^\s*-?\d+\s+\d{4}-\d{2}-\d{2}").Success)
            {
                var tail = Regex.Match(t, @"^-?\d+\s+\S+\s+\S+\s+-?\d+ (.+)$");
                if (!tail.Success) continue;
                var name = tail.Groups[1].Value.TrimEnd('/');
                // "-1" is the placeholder size rclone prints for folders, so a lone "-1" token is
                // not taken as a name.
                if (!string.IsNullOrEmpty(name) && name != "-1")
                    dirs.Add(name);
                continue;
            }

            // Any other single-token line is taken as a bare folder name.
            if (Regex.IsMatch(t, @"^\S+$"))
                dirs.Add(t.TrimEnd('/'));
        }

        return dirs.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
    }

    /// <summary>
    /// Creates the folder on the NAS remote, throwing with rclone's trimmed stderr on a non-zero
    /// exit.
    /// </summary>
    public static async Task CreateDirectoryAsync(TenantConfig config, RcloneRunner rclone, string remotePath, CancellationToken ct = default)
    {
        await rclone.ConfigureNasRemoteAsync(config, ct);
        var remote = RemotePathHelper.FormatRemotePath(remotePath);
        var fsTarget = remote == "/" ? "FENVANOR_NAS:" : $"FENVANOR_NAS:{remote.TrimStart('/').TrimEnd('/')}";
        var (code, _, stderr) = await rclone.RunCliAsync(["mkdir", fsTarget], ct);
        if (code != 0)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(stderr) ? "rclone mkdir failed" : stderr.Trim());
    }
}
