/*
 * Formats each message as a local-time line tagged with its level and appends it to the tenant's
 * agent log as UTF-8 without a byte-order mark. LineWritten subscribers then get the level and the
 * unformatted message.
 */
using System.Text;

namespace LanveDex.Core.Logging;

/// <summary>
/// Appends timestamped lines to Logs\LanveDex.log under the tenant folder and raises
/// LineWritten after each write.
/// </summary>
public sealed class FileAgentLogger
{
    private readonly string _logPath;
    private readonly object _lock = new();

    public FileAgentLogger(string tenantDir)
    {
        Directory.CreateDirectory(FenvanorPaths.LogsDir(tenantDir));
        _logPath = FenvanorPaths.AgentLog(tenantDir);
    }

    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);
    public void Debug(string message) => Write("DEBUG", message);

    public event Action<string, string>? LineWritten;

    private void Write(string level, string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}";
        // UTF-8 sem BOM
        var utf8NoBom = new UTF8Encoding(false);
        // The lock orders appends from this instance only; MigrationLog appends to the same path
        // without taking it.
        lock (_lock)
        {
            File.AppendAllText(_logPath, line + Environment.NewLine, utf8NoBom);
        }
        LineWritten?.Invoke(level, message);
    }
}
