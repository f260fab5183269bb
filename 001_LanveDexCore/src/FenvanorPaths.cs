/*
 * Builds the file and folder paths the agent uses inside a tenant directory: the rclone binary and
 * config, logs, the run lock and sync-state files. It also gives the service binary's path next to
 * the running executable.
 */
using System.IO;

namespace LanveDex.Core;

public static class FenvanorPaths
{
    public static string RcloneExe(string tenantDir) => Path.Combine(tenantDir, "rclone.exe");
    public static string RcloneConfig(string tenantDir) => Path.Combine(tenantDir, "rclone.conf");
    public static string LogsDir(string tenantDir) => Path.Combine(tenantDir, "Logs");
    public static string RcloneLogsDir(string tenantDir) => Path.Combine(tenantDir, "Logs", "rclone");
    /// <summary>
    /// Built on LogsDir, so the agent log is tenantDir\Logs\LanveDex.log; RcloneLogsDir builds the
    /// same Logs segment directly.
    /// </summary>
    public static string AgentLog(string tenantDir) => Path.Combine(LogsDir(tenantDir), "LanveDex.log");
    public static string RunLock(string tenantDir) => Path.Combine(tenantDir, "LanveDex.lock");
    public static string PendingSyncReport(string tenantDir) => Path.Combine(tenantDir, "pending_sync_report.json");
    public static string LocalSyncState(string tenantDir) => Path.Combine(tenantDir, "local_sync_state.json");
    public static string LastDailySyncMarker(string tenantDir) => Path.Combine(tenantDir, "last_daily_sync.txt");
    public static string TrayExePath(string tenantDir) => Path.Combine(tenantDir, "LanveDex.Tray.exe");
    /// <summary>Windows service binary, expected next to the running executable.</summary>
    public static string ServiceExePath() => Path.Combine(AppContext.BaseDirectory, "LanveDex.Service.exe");
}
