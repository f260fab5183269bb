/*
 * Runs one heartbeat cycle and posts a health record to Mission Control. The record covers NAS
 * reachability (a TCP probe, then an rclone listing), Mission Control reachability, EaseUS job
 * status, the last local sync state and drive space. Before any check, it retries a sync report
 * left pending by an earlier run. When the NAS is up, no other run holds the lock and no backup
 * write is active, it dry-runs rclone on the enabled pairs and starts a full sync if anything is
 * pending. Commands returned with the heartbeat response go to the command handler, and the
 * outcome is returned as a HeartbeatResult.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using LanveDex.Core.Api;
using LanveDex.Core.Connectivity;
using LanveDex.Core.Config;
using LanveDex.Core.Easeus;
using LanveDex.Core.Logging;
using LanveDex.Core.Rclone;
using LanveDex.Core.State;
using LanveDex.Core.Sync;

namespace LanveDex.Core.Engine;

/// <summary>Smart heartbeat.</summary>
public sealed class HeartbeatEngine
{
    private readonly TenantConfig _config;
    private readonly FileAgentLogger _log;
    private readonly RcloneRunner _rclone;
    private readonly SyncEngine _sync;

    public HeartbeatEngine(TenantConfig config, FileAgentLogger log, RcloneRunner rclone, SyncEngine sync)
    {
        _config = config;
        _log = log;
        _rclone = rclone;
        _sync = sync;
    }

    public async Task<HeartbeatResult> RunAsync(CancellationToken ct = default)
    {
        _log.Info("========== Smart heartbeat ==========");

        // The tenant name is sent as the heartbeat target and as tenant_id, falling back to
        // "unknown" when it is not set.
        var server = _config.EmpName ?? "unknown";
        if (string.IsNullOrWhiteSpace(_config.ApiKey))
        {
            _log.Warn("API_Key em falta");
            // With no API key nothing is contacted at all, so the pending report is not flushed
            // and every flag in the result is false.
            return new HeartbeatResult(false, false, false, null, "API_Key em falta");
        }

        await FlushPendingSyncReportAsync(ct);

        var nasOk = false;
        string? nasMsg = null;
        // The NAS is only probed when rclone is installed; otherwise nasOk stays false and the
        // message explains why.
        if (RcloneInstaller.IsReady(_config.TenantDir))
        {
            var (tcp, tcpMsg) = await NasProbe.TryTcpAsync(_config.NasIp ?? "", _config.FtpPort, 8000, ct);
            nasOk = tcp;
            nasMsg = tcpMsg;
            // A successful TCP connect is only a first gate. nasOk is then overwritten by the
            // rclone listing's exit code, so an open port whose FTP access fails still counts as
            // down.
            if (nasOk)
            {
                try
                {
                    await _rclone.ConfigureNasRemoteAsync(_config, ct);
                    var logDir = FenvanorPaths.RcloneLogsDir(_config.TenantDir);
                    // The process id in the log name keeps concurrent processes from writing to
                    // the same file; the log is deleted once any error has been read from it.
                    var log = Path.Combine(logDir, $"nas_test_{Environment.ProcessId}.log");
                    var code = await _rclone.RunAsync(["lsd", "FENVANOR_NAS:", "--max-depth", "1"], log, quickProbe: true, ct: ct);
                    nasOk = code == 0;
                    if (!nasOk)
                        nasMsg = RcloneLogParser.FirstError(log) ?? "NAS FTP test failed";
                    if (File.Exists(log))
                        File.Delete(log);
                }
                catch (Exception ex)
                {
                    nasOk = false;
                    nasMsg = ex.Message;
                }
            }
        }
        else
            nasMsg = "rclone.exe not found";

        using var mc = new MissionControlClient(MissionControlClient.ResolveApiBase(), _config.ApiKey);
        // The && short-circuits, so VerifyAsync is only called when the ping succeeds.
        var cloudOk = await mc.PingAsync(ct) && await mc.VerifyAsync(ct);

        var easeusJobs = EaseusScanner.Scan(_config.Pairs);
        var health = new Dictionary<string, object?>
        {
            ["nas_reachable"] = nasOk,
            ["nas_error"] = nasOk ? null : nasMsg,
            ["cloud_reachable"] = cloudOk,
            ["cloud_error"] = cloudOk ? null : "Mission Control unreachable",
            ["machine"] = Environment.MachineName,
            ["install_dir"] = _config.TenantDir,
            ["tenant_id"] = server,
            ["agent_version"] = AgentVersion.Current,
            ["agent_runtime"] = "dotnet",
            ["heartbeat_mode"] = "smart",
            ["checked_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
        };
        if (easeusJobs.Count > 0)
        {
            health["easeus_jobs"] = EaseusScanner.ToHealthList(easeusJobs);
            health["easeus_summary"] = EaseusScanner.BuildSummary(easeusJobs);
            // Both "warning" and "stale" count as warn, and statuses outside these four are
            // counted nowhere, so ok+warn+err can be less than the total.
            var ok = easeusJobs.Count(j => j.Status == "ok");
            var warn = easeusJobs.Count(j => j.Status is "warning" or "stale");
            var err = easeusJobs.Count(j => j.Status == "error");
            _log.Info($"Heartbeat: EaseUS jobs={easeusJobs.Count} ok={ok} warn={warn} err={err}");
        }
        if (nasOk)
            _log.Info("Heartbeat: NAS OK.");
        else
            _log.Warn("Heartbeat: NAS FAIL - " + nasMsg);

        var syncTriggered = false;
        // The lock is checked before the backup-write test, and both come before any dry-run, so
        // no rclone work is added while another run or a backup write is busy.
        if (nasOk && RunLock.IsAnotherRunActive(_config.TenantDir))
        {
            _log.Warn("Heartbeat: sync check skipped - another run active.");
            health["sync_skipped"] = "FenvanorSync already running";
        }
        else if (nasOk)
        {
            var (activeWrite, busyReason) = ActiveBackupWriteDetector.Test(_config.Pairs);
            if (activeWrite)
            {
                health["backup_busy"] = true;
                health["backup_busy_reason"] = busyReason;
                _log.Warn("Heartbeat: escrita ativa detetada (" + busyReason + ") - sync adiado");
            }
            else
            {
                var plan = await GetSyncPlanAsync(ct);
                health["sync_plan"] = new Dictionary<string, object?>
                {
                    ["in_sync"] = !plan.NeedsSync,
                    ["transfer"] = plan.Transfer,
                    ["delete"] = plan.Delete,
                    ["unchanged"] = plan.Unchanged,
                };
                // NeedsSync can be true from errors alone. For example, a dry-run that exits
                // non-zero with nothing parsed adds one error, so a warning is logged and a full
                // sync still starts with transfer=0 and delete=0.
                if (plan.NeedsSync)
                {
                    if (plan.Errors.Count > 0)
                        _log.Warn("Heartbeat: dry-run falhou - " + plan.Errors[0]);
                    _log.Info($"Heartbeat: por sincronizar (transfer={plan.Transfer} delete={plan.Delete}) - a iniciar sync");
                    await _sync.RunAsync(ct);
                    syncTriggered = true;
                    health["heartbeat_sync_triggered"] = true;
                }
                else
                    _log.Info($"Heartbeat: em sync ({plan.Unchanged} inalterados, 0 pendentes).");
            }
        }

        // Local sync state and volumes are attached whatever the NAS or sync outcome.
        AttachLocalSyncState(health);
        health["local_volumes"] = LocalVolumes(_config.Pairs);

        // The heartbeat is posted even when the NAS or the cloud checks failed, so the service
        // always receives the health record. A dashboard that is down or refuses it ends the
        // heartbeat here; the backup above has run and its report stays pending.
        HeartbeatResponse response;
        try { response = await mc.PostHeartbeatAsync(server, health, ct); }
        catch (Exception ex) when (MissionControlClient.IsFailedCall(ex, ct))
        {
            _log.Warn("Heartbeat nao enviado ao Mission Control: " + ex.Message);
            // When the post fails, CloudOk is reported false even if ping and verify passed, and
            // no commands are executed.
            return new HeartbeatResult(nasOk, false, syncTriggered, nasOk ? null : nasMsg, "Heartbeat: Mission Control inacessivel - heartbeat nao enviado.");
        }
        _log.Info($"Heartbeat OK - NAS={(nasOk ? "up" : "down")} cloud={(cloudOk ? "up" : "down")} commands={response.Commands.Count}");

        // Commands run only after the heartbeat was posted, because they come from its response.
        await AgentCommandHandler.ExecuteAsync(_config, _log, _rclone, response.Commands, ct);
        _log.Info("Heartbeat done.");

        // The NAS-down message takes precedence, then sync-started; a cloud failure shows only in
        // CloudOk, not in the message.
        var message = !nasOk
            ? "Heartbeat: NAS inacessivel - sync nao executado."
            : syncTriggered ? "Heartbeat: sync iniciado (ficheiros pendentes)."
            : "Heartbeat OK.";
        return new HeartbeatResult(nasOk, cloudOk, syncTriggered, nasOk ? null : nasMsg, message);
    }

    /// <summary>
    /// The pending file is deleted only when the post returns true. On a false return, a JSON null,
    /// malformed JSON or any exception, it stays in place for the next heartbeat.
    /// </summary>
    private async Task FlushPendingSyncReportAsync(CancellationToken ct)
    {
        var pending = FenvanorPaths.PendingSyncReport(_config.TenantDir);
        if (!File.Exists(pending) || string.IsNullOrWhiteSpace(_config.ApiKey))
            return;
        try
        {
            var json = await File.ReadAllTextAsync(pending, ct);
            var data = JsonSerializer.Deserialize<Dictionary<string, object?>>(json);
            if (data == null)
                return;
            using var mc = new MissionControlClient(MissionControlClient.ResolveApiBase(), _config.ApiKey);
            if (await mc.PostSyncReportAsync(data, ct))
            {
                File.Delete(pending);
                _log.Info("Pending sync report sent.");
            }
        }
        catch (Exception ex)
        {
            _log.Warn("Pending report flush failed: " + ex.Message);
        }
    }

    /// <summary>
    /// An object root is deserialised into a dictionary so that a flag can be added to it; other
    /// JSON kinds are stored as they deserialise. Any read or parse error leaves last_local_sync
    /// out without logging.
    /// </summary>
    private void AttachLocalSyncState(Dictionary<string, object?> health)
    {
        var path = FenvanorPaths.LocalSyncState(_config.TenantDir);
        if (!File.Exists(path))
            return;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            health["last_local_sync"] = doc.RootElement.ValueKind == JsonValueKind.Object
                ? JsonSerializer.Deserialize<Dictionary<string, object?>>(doc.RootElement.GetRawText())
                : JsonSerializer.Deserialize<object?>(doc.RootElement.GetRawText());
            var pending = FenvanorPaths.PendingSyncReport(_config.TenantDir);
            // The pending file still existing here means the flush at the start of this run did
            // not succeed.
            if (File.Exists(pending) && health["last_local_sync"] is Dictionary<string, object?> local)
                local["pending_cloud_report"] = true;
        }
        catch { }
    }

    /// <summary>
    /// Reports each distinct drive letter among the enabled pairs' local paths. For example,
    /// "d:\Backups" and "D:\Other" yield one entry, "d:", because matching ignores case and the
    /// first value seen is kept. Paths without a drive-letter prefix, drives that are not ready and
    /// drives that throw are skipped. Null is returned instead of an empty list.
    /// </summary>
    private static object? LocalVolumes(IEnumerable<FolderPair> pairs)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var volumes = new List<object?>();
        foreach (var p in pairs.Where(x => x.Enabled))
        {
            var m = Regex.Match(p.Local, @"^[A-Za-z]:");
            if (!m.Success || !seen.Add(m.Value))
                continue;
            try
            {
                var drive = new DriveInfo(m.Value);
                if (!drive.IsReady)
                    continue;
                volumes.Add(new Dictionary<string, object?>
                {
                    ["letter"] = m.Value,
                    ["label"] = drive.VolumeLabel,
                    ["total_bytes"] = drive.TotalSize,
                    ["free_bytes"] = drive.AvailableFreeSpace,
                });
            }
            catch { }
        }
        return volumes.Count > 0 ? volumes : null;
    }

    /// <summary>
    /// Configures the remote once, then runs one dry-run per enabled pair whose local folder
    /// exists, summing the counts across pairs. Duplicate names within a pair's log are counted
    /// once.
    /// </summary>
    private async Task<SyncPlan> GetSyncPlanAsync(CancellationToken ct)
    {
        var result = new SyncPlan();
        await _rclone.ConfigureNasRemoteAsync(_config, ct);

        foreach (var pair in _config.Pairs.Where(p => p.Enabled))
        {
            var local = pair.Local.TrimEnd('\\');
            if (!Directory.Exists(local))
                continue;
            // For example, Remote "/backups/site/" with Local "D:\Data\" gives remote
            // "FENVANOR_NAS:backups/site" and local "D:\Data".
            var remote = "FENVANOR_NAS:" + pair.Remote.TrimStart('/').TrimEnd('/');
            // Every pair reuses the same log name; the file is deleted after each pair is parsed.
            var log = Path.Combine(FenvanorPaths.RcloneLogsDir(_config.TenantDir), $"hb_plan_{Environment.ProcessId}.log");
            var code = await _rclone.RunAsync(["sync", local, remote, "--dry-run"], log, quickProbe: false, ct: ct);
            var plan = RcloneLogParser.Parse(log);
            result.Transfer += plan.ToTransfer.Distinct().Count();
            result.Delete += plan.ToDelete.Distinct().Count();
            result.Unchanged += plan.Unchanged.Distinct().Count();
            // The condition uses the totals accumulated so far. A failing pair is therefore
            // recorded as an error only while no pair, including itself, has yielded a transfer or
            // delete.
            if (code != 0 && result.Transfer == 0 && result.Delete == 0)
                result.Errors.Add(RcloneLogParser.FirstError(log) ?? "dry-run failed");
            if (File.Exists(log))
                File.Delete(log);
        }
        return result;
    }

    private sealed class SyncPlan
    {
        public int Transfer { get; set; }
        public int Delete { get; set; }
        public int Unchanged { get; set; }
        public List<string> Errors { get; } = [];
        /// <summary>
        /// A sync is needed when there is at least one transfer or delete, or when a dry-run
        /// failed, so that the sync reports the failure; unchanged files do not affect it.
        /// </summary>
        public bool NeedsSync => Transfer + Delete > 0 || Errors.Count > 0;
    }
}

/// <summary>
/// NasError is null whenever NasOk is true; Message is the one-line summary chosen at the end of
/// RunAsync, or the early-exit text.
/// </summary>
public sealed record HeartbeatResult(bool NasOk, bool CloudOk, bool SyncTriggered, string? NasError, string Message);
