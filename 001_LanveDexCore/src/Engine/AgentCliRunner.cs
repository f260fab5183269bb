/*
 * Runs a single heartbeat or sync pass for a tenant folder from the command line. It loads the INI
 * config, makes sure rclone is installed, and wires one logger and rclone runner into the sync and
 * heartbeat engines.
 */
using LanveDex.Core.Config;
using LanveDex.Core.Logging;
using LanveDex.Core.Rclone;

namespace LanveDex.Core.Engine;

/// <summary>CLI para testes manuais e tarefas agendadas alternativas.</summary>
public static class AgentCliRunner
{
    public static async Task<int> RunAsync(string mode, string tenantDir, CancellationToken ct = default)
    {
        var config = IniConfigLoader.Load(tenantDir);
        var log = new FileAgentLogger(tenantDir);
        await RcloneInstaller.EnsureAsync(tenantDir, log, ct);
        var rclone = new RcloneRunner(tenantDir, log);
        var sync = new SyncEngine(config, log, rclone, null);
        var hb = new HeartbeatEngine(config, log, rclone, sync);

        // The mode is case-insensitive and accepted with or without "--". Exit codes are 0 for
        // success, 2 for a failed sync and 1 for an unknown mode, which is returned only after all
        // the setup above has run.
        return mode.ToLowerInvariant() switch
        {
            "heartbeat" or "--heartbeat" => await RunHeartbeat(hb, log),
            "sync" or "--sync" => await RunSync(sync, log),
            _ => 1,
        };
    }

    private static async Task<int> RunHeartbeat(HeartbeatEngine hb, FileAgentLogger log)
    {
        await hb.RunAsync(default);
        return 0;
    }

    private static async Task<int> RunSync(SyncEngine sync, FileAgentLogger log)
    {
        var result = await sync.RunAsync(default, null);
        return result.Success ? 0 : 2;
    }
}
