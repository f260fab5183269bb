/*
 * Detects whether another backup seems to be writing into the enabled local sync folders. It scans
 * each folder recursively for temp-like files written within the last few minutes. The first
 * folder with a recent ".partial"-named file, or with at least eight recent temp-like files,
 * yields Active true and a Portuguese reason naming that folder. Otherwise it returns false with
 * no reason.
 */
using System.IO;
using LanveDex.Core.Config;

namespace LanveDex.Core.Sync;

public static class ActiveBackupWriteDetector
{
    public static (bool Active, string? Reason) Test(
        IReadOnlyList<FolderPair> pairs,
        int recentMinutes = 3)
    {
        // Local time is used because FileInfo.LastWriteTime is local; with the default 3 minutes
        // and a check at 11:00, a file written at 10:58 counts.
        var cutoff = DateTime.Now.AddMinutes(-recentMinutes);
        foreach (var pair in pairs.Where(p => p.Enabled))
        {
            // A trailing backslash is trimmed before the existence check, and the trimmed form
            // appears in the reason text; a drive root keeps its backslash ("D:" alone is the
            // drive's current folder).
            var root = pair.Local.TrimEnd('\\');
            if (root.EndsWith(':'))
                root += '\\';
            if (!Directory.Exists(root))
                continue;
            try
            {
                // Hidden and system files are included because AttributesToSkip is zero.
                // Unreadable subfolders are skipped rather than failing the scan, and any other
                // exception skips only this folder.
                var recent = Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                    .Select(f => new FileInfo(f))
                    .Where(fi => fi.LastWriteTime > cutoff && LooksLikeActiveBackupTemp(fi))
                    .ToList();
                var partial = recent.FirstOrDefault(f =>
                    f.Extension.Equals(".partial", StringComparison.OrdinalIgnoreCase)
                    || f.Name.Contains(".partial", StringComparison.OrdinalIgnoreCase));
                if (partial is not null)
                    return (true, $"Backup a escrever em {root} ({partial.Name})");
                if (recent.Count >= 8)
                    return (true, $"Muitos ficheiros temp recentes em {root} ({recent.Count})");
            }
            catch
            {
                // ignore inaccessible paths
            }
        }

        return (false, null);
    }

    private static bool LooksLikeActiveBackupTemp(FileInfo fi)
    {
        var ext = fi.Extension;
        if (ext.Equals(".partial", StringComparison.OrdinalIgnoreCase)) return true;
        if (ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase)) return true;
        if (ext.Equals(".temp", StringComparison.OrdinalIgnoreCase)) return true;
        if (ext.Equals(".lck", StringComparison.OrdinalIgnoreCase)) return true;
        if (fi.Name.StartsWith('~')) return true;
        return fi.Name.Contains(".partial", StringComparison.OrdinalIgnoreCase);
    }
}
