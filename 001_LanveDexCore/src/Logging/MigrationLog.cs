/*
 * Appends a message to the tenant's agent log at most once per key for the life of the process,
 * comparing keys case-insensitively and ignoring any write error.
 */
namespace LanveDex.Core.Logging;

public static class MigrationLog
{
    private static readonly HashSet<string> OnceKeys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>One line per agent process (dedupe by key).</summary>
    public static void WriteOnce(string tenantDir, string key, string message)
    {
        lock (OnceKeys)
        {
            // The key is claimed before the write, so a write that throws is never attempted again
            // for that key.
            if (!OnceKeys.Add(key))
                return;
        }

        try
        {
            var logPath = FenvanorPaths.AgentLog(tenantDir);
            Directory.CreateDirectory(FenvanorPaths.LogsDir(tenantDir));
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] INFO {message}{Environment.NewLine}";
            File.AppendAllText(logPath, line);
        }
        catch
        {
            /* log opcional */
        }
    }
}
