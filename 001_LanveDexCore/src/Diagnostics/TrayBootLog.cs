namespace LanveDex.Core.Diagnostics;

/// <summary>Lightweight tray boot trace (LanveDex-tray-boot.log in the temp folder).</summary>
public static class TrayBootLog
{
    public static string LogPath => Path.Combine(Path.GetTempPath(), "LanveDex-tray-boot.log");

    /// <summary>
    /// Appends to a file in the temp folder. Any I/O error is dropped so that logging can never
    /// break startup.
    /// </summary>
    public static void Write(string message, Exception? ex = null)
    {
        try
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
            if (ex is not null)
                line += Environment.NewLine + ex;
            File.AppendAllText(LogPath, line + Environment.NewLine);
        }
        catch
        {
            // never throw from boot log
        }
    }
}
