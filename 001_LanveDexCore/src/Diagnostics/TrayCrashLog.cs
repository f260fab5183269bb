/*
 * Appends fatal tray errors, each with a timestamp and stage name, to a log file. The file goes in
 * the first candidate folder whose Logs subfolder can be created, and in the temp folder if none
 * can.
 */
namespace LanveDex.Core.Diagnostics;

/// <summary>Fatal tray errors — written next to the EXE first, then fallbacks.</summary>
public static class TrayCrashLog
{
    /// <summary>
    /// Every read re-runs the search and creates the Logs folder as a side effect, so two writes
    /// can land in different folders if access changes between them.
    /// </summary>
    public static string LogPath
    {
        get
        {
            foreach (var dir in CandidateLogDirs())
            {
                try
                {
                    var logs = Path.Combine(dir, "Logs");
                    Directory.CreateDirectory(logs);
                    return Path.Combine(logs, "LanveDex-tray-fatal.log");
                }
                catch
                {
                    // skip
                }
            }

            return Path.Combine(Path.GetTempPath(), "LanveDex-tray-fatal.log");
        }
    }

    public static void Write(string stage, Exception ex)
    {
        try
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {stage}{Environment.NewLine}{ex}{Environment.NewLine}";
            // Any failure is swallowed, so logging a crash can't throw a second time.
            File.AppendAllText(LogPath, line);
        }
        catch
        {
            // ignore
        }
    }

    private static IEnumerable<string> CandidateLogDirs()
    {
        // Candidate order: the executable's folder, then LANVEDEX_DIR if it is set, then
        // C:\Bats.
        yield return AppContext.BaseDirectory.TrimEnd('\\');
        var env = Environment.GetEnvironmentVariable("LANVEDEX_DIR");
        if (!string.IsNullOrWhiteSpace(env))
            yield return env.Trim();
        yield return @"C:\Bats";
    }
}
