/*
 * Turns folders holding .pbd or .pbf image files under each enabled folder pair into health
 * records. Each record is rated by the age of its newest image. Scan produces the EaseusJob list,
 * and BuildSummary and ToHealthList only read it to build dictionaries.
 */
using System.Text.RegularExpressions;
using LanveDex.Core.Config;
using LanveDex.Core.Logging;
using LanveDex.Core.Util;

namespace LanveDex.Core.Easeus;

/// <summary>
/// Scan sets Status to "ok", "stale" or "error" with a matching StatusRaw label. AgeBusinessHours
/// decides the status, while AgeHours is wall-clock age that is only reported.
/// </summary>
public sealed class EaseusJob
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Status { get; set; } = "ok";
    public string StatusRaw { get; set; } = "OK";
    public string Detail { get; set; } = "";
    public string Source { get; set; } = "image";
    public double AgeHours { get; set; }
    public double AgeBusinessHours { get; set; }
    public long SizeBytes { get; set; }
    public string? LastAt { get; set; }
    public string? LastImage { get; set; }
    public string? PairLocal { get; set; }
}

public static class EaseusScanner
{
    private static readonly Regex ImageExt = new(@"\.(pbd|pbf)$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Each enabled pair yields its root folder plus every direct subfolder that has an image
    /// anywhere below it, so the root job reflects the newest image in the whole tree. Missing
    /// roots, folders without images and folders that can't be listed produce no job.
    /// </summary>
    public static IReadOnlyList<EaseusJob> Scan(IEnumerable<FolderPair> pairs, double staleHours = 36.0, double errorHours = 72.0)
    {
        var jobs = new List<EaseusJob>();
        // The set ignores case, so a folder reached from two pairs, such as a pair root that is
        // also another pair's subfolder, gets one job, owned by the first pair.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in pairs.Where(p => p.Enabled))
        {
            var localRoot = pair.Local.TrimEnd('\\');
            if (string.IsNullOrWhiteSpace(localRoot) || !Directory.Exists(localRoot))
                continue;

            var candidates = new List<string> { localRoot };
            try
            {
                // If this listing throws, the pair is still scanned with the candidates added
                // before the failure, which always include its root.
                foreach (var dir in Directory.GetDirectories(localRoot))
                {
                    // Unreadable folders are passed over, so one of them does not hide the later
                    // subfolders.
                    if (Directory.EnumerateFiles(dir, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0, MatchType = MatchType.Win32 }).Any(f => ImageExt.IsMatch(f)))
                        candidates.Add(dir);
                }
            }
            catch
            {
                // ignore
            }

            foreach (var candidate in candidates)
            {
                if (!seen.Add(candidate))
                    continue;

                FileInfo? newest = null;
                try
                {
                    // Unlike the subfolder test, this search throws on an unreadable folder, and
                    // the catch then drops the whole candidate.
                    newest = Directory.EnumerateFiles(candidate, "*.*", SearchOption.AllDirectories)
                        .Where(f => ImageExt.IsMatch(f))
                        .Select(f => new FileInfo(f))
                        .OrderByDescending(f => f.LastWriteTime)
                        .FirstOrDefault();
                }
                catch
                {
                    continue;
                }

                if (newest is null)
                    continue;

                // The root job takes the pair folder's own name, and subfolder jobs take the
                // subfolder's name.
                var name = string.Equals(candidate, localRoot, StringComparison.OrdinalIgnoreCase)
                    ? Path.GetFileName(localRoot.TrimEnd('\\'))
                    : Path.GetFileName(candidate);

                var ageHours = (DateTime.Now - newest.LastWriteTime).TotalHours;
                var businessAge = BusinessHours.HoursSince(newest.LastWriteTime, DateTime.Now);
                var status = "ok";
                var detail = "Imagem recente";
                var statusRaw = "OK";
                // Thresholds are checked from the highest down. With the defaults 36 and 72, an
                // image 50 business hours old becomes "stale" with detail "Ultima imagem ha 50h
                // uteis…", one 80 hours old becomes "error", and anything under 36 stays "ok".
                if (businessAge >= errorHours)
                {
                    status = "error";
                    statusRaw = "Desatualizado";
                    detail = $"Ultima imagem ha {businessAge:F0}h uteis";
                }
                else if (businessAge >= staleHours)
                {
                    status = "stale";
                    statusRaw = "Atrasado";
                    detail = $"Ultima imagem ha {businessAge:F0}h uteis (fim-de-semana nao conta)";
                }

                jobs.Add(new EaseusJob
                {
                    Name = name ?? candidate,
                    Path = candidate,
                    Status = status,
                    StatusRaw = statusRaw,
                    Detail = detail,
                    Source = "image",
                    AgeHours = Math.Round(ageHours, 1),
                    AgeBusinessHours = Math.Round(businessAge, 1),
                    SizeBytes = newest.Length,
                    LastAt = newest.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    LastImage = newest.Name,
                    PairLocal = pair.Local
                });
            }
        }

        return jobs;
    }

    /// <summary>
    /// "warning" counts both "warning" and "stale", and Scan never sets "warning", so for its
    /// output this equals the stale count. checked_at is local time.
    /// </summary>
    public static Dictionary<string, object?> BuildSummary(IReadOnlyList<EaseusJob> jobs)
        => new()
        {
            ["job_count"] = jobs.Count,
            ["ok"] = jobs.Count(j => j.Status == "ok"),
            ["warning"] = jobs.Count(j => j.Status == "warning" || j.Status == "stale"),
            ["error"] = jobs.Count(j => j.Status == "error"),
            ["checked_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        };

    /// <summary>
    /// Produces one dictionary per job, with snake_case keys, in the same order as the input list.
    /// </summary>
    public static List<Dictionary<string, object?>> ToHealthList(IReadOnlyList<EaseusJob> jobs)
        => jobs.Select(j => new Dictionary<string, object?>
        {
            ["name"] = j.Name,
            ["path"] = j.Path,
            ["status"] = j.Status,
            ["status_raw"] = j.StatusRaw,
            ["detail"] = j.Detail,
            ["source"] = j.Source,
            ["age_hours"] = j.AgeHours,
            ["age_business_hours"] = j.AgeBusinessHours,
            ["size_bytes"] = j.SizeBytes,
            ["last_at"] = j.LastAt,
            ["last_image"] = j.LastImage,
            ["pair_local"] = j.PairLocal
        }).ToList();
}
