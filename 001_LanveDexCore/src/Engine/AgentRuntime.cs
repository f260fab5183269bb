/*
 * Builds the agent's long-lived parts for one tenant directory: a logger, an rclone runner, and a
 * sync engine plus a heartbeat engine that share them. The constructor loads the INI config once.
 * Callers can obtain a newer config through ReloadConfig and pass it to RefreshEngines, which
 * replaces both engines.
 */
using LanveDex.Core.Api;
using LanveDex.Core.Config;
using LanveDex.Core.Logging;
using LanveDex.Core.Rclone;
using LanveDex.Core.Sync;

namespace LanveDex.Core.Engine;

/// <summary>Composição do agente: config + rclone + sync + heartbeat.</summary>
public sealed class AgentRuntime
{
    public string TenantDir { get; }
    public FileAgentLogger Log { get; }
    public RcloneRunner Rclone { get; }
    public SyncEngine Sync => _sync;
    public HeartbeatEngine Heartbeat => _heartbeat;

    /// <summary>
    /// These fields are not readonly because RefreshEngines swaps them; the Sync and Heartbeat
    /// properties return whichever instances are current.
    /// </summary>
    private SyncEngine _sync;
    private HeartbeatEngine _heartbeat;

    public AgentRuntime(string tenantDir)
    {
        TenantDir = tenantDir;
        Log = new FileAgentLogger(tenantDir);
        var config = IniConfigLoader.Load(tenantDir);
        Rclone = new RcloneRunner(tenantDir, Log);
        // The startup sync engine has no progress sink, and the heartbeat below is given this same
        // instance.
        _sync = new SyncEngine(config, Log, Rclone, null);
        _heartbeat = new HeartbeatEngine(config, Log, Rclone, _sync);
    }

    public TenantConfig ReloadConfig() => IniConfigLoader.Load(TenantDir);

    public SyncEngine CreateSync(TenantConfig config, ISyncProgressSink? progress = null) =>
        new SyncEngine(config, Log, Rclone, progress);

    /// <summary>
    /// Each call creates a separate SyncEngine for the heartbeat. After RefreshEngines, Heartbeat
    /// therefore uses a different SyncEngine object than the Sync property returns.
    /// </summary>
    public HeartbeatEngine CreateHeartbeat(TenantConfig config) =>
        new HeartbeatEngine(config, Log, Rclone, CreateSync(config));

    public void RefreshEngines(TenantConfig config)
    {
        _sync = CreateSync(config);
        _heartbeat = CreateHeartbeat(config);
    }
}
