/*
 * Creates or updates a tenant folder from setup options. It makes the folder and its log folders,
 * then writes File.ini in full when it is absent or updates its connection and schedule keys when
 * it exists. Next it replaces folders.ini with a single pair. Finally it registers the folder so
 * later lookups can find it.
 */
using System.Text;
using LanveDex.Core.Security;

namespace LanveDex.Core.Config;

public sealed class SiteBootstrapOptions
{
    public required string TenantDir { get; init; }
    public required string EmpName { get; init; }
    public required string NasIp { get; init; }
    public required string Username { get; init; }
    public required string FtpPasswordPlain { get; init; }
    public required string ApiKey { get; init; }
    public required string LocalPath { get; init; }
    public required string RemotePath { get; init; }
    public int FtpPort { get; init; } = 21;
    /// <summary>Intervalo entre verificações (1–24).</summary>
    public int HeartbeatHours { get; init; } = AgentScheduleSettings.DefaultHeartbeatHours;
    /// <summary>Hora HH:mm para sync pesado 1×/dia.</summary>
    public string SyncAt { get; init; } = AgentScheduleSettings.DefaultSyncAt;
}

/// <summary>Cria ou actualiza o diretório do tenant (File.ini + folders.ini + Logs).</summary>
public static class SiteBootstrap
{
    public static void CreateOrUpdate(SiteBootstrapOptions o)
    {
        Directory.CreateDirectory(o.TenantDir);
        Directory.CreateDirectory(FenvanorPaths.LogsDir(o.TenantDir));
        Directory.CreateDirectory(FenvanorPaths.RcloneLogsDir(o.TenantDir));

        // Local ends in exactly one backslash, and a blank RemotePath becomes /Backups/, matching
        // what IniConfigLoader uses.
        var local = o.LocalPath.TrimEnd('\\') + "\\";
        var remote = string.IsNullOrWhiteSpace(o.RemotePath) ? "/Backups/" : o.RemotePath;
        var fileIni = Path.Combine(o.TenantDir, "File.ini");

        // A new File.ini gets every key at once. An existing one is edited key by key, so its
        // other lines stay.
        if (!File.Exists(fileIni))
        {
            var sched = AgentScheduleSettings.Parse(o.HeartbeatHours, o.SyncAt);
            var lines = new[]
            {
                "Emp_Name=" + o.EmpName.Trim(),
                "NAS_IP=" + o.NasIp.Trim(),
                "Username=" + o.Username.Trim(),
                "Password=" + FtpPassword.ProtectForAgentStorage(o.FtpPasswordPlain),
                "API_Key=" + o.ApiKey.Trim(),
                "PortNumber=" + o.FtpPort,
                "Origem=" + local,
                "Destino=" + remote,
                $"HeartbeatHours={sched.HeartbeatHours}",
                "SyncAt=" + sched.SyncAtDisplay,
            };
            File.WriteAllLines(fileIni, lines, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
        else
        {
            // On update, a blank FtpPasswordPlain or ApiKey keeps the stored value, and
            // SaveSchedule clamps the hours to 1–24.
            IniConfigStore.SaveConnection(o.TenantDir, o.EmpName, o.NasIp, o.Username, o.FtpPasswordPlain, o.ApiKey, o.FtpPort);
            IniConfigStore.SaveSchedule(o.TenantDir, o.HeartbeatHours, o.SyncAt);
        }

        // Any existing folders.ini pairs are replaced by this one pair, which is also mirrored
        // into Origem and Destino.
        IniConfigStore.SaveFolderPairs(o.TenantDir, new[]
        {
            new FolderPair { Enabled = true, Local = local, Remote = remote }
        });

        // Registration comes last, once File.ini exists, because directory lookups accept only
        // folders that hold it.
        TenantDirStore.Register(o.TenantDir);
    }
}
