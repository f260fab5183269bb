/*
 * Runs one sync pass for a tenant. For each enabled folder pair it asks rclone for a dry-run plan,
 * lets SyncProtectionGuard decide whether and how the real sync may go ahead, then runs the real
 * sync with live progress and adds the parsed counts to a shared summary dictionary. A health
 * snapshot (NAS reachability, reporting API reachability, backup-job scan, local disk space) is
 * built once before the pairs and later gains an optional NAS inventory. The result is written to
 * a local state file, then posted to the reporting API, or saved as a pending report if the post
 * fails. When the tenant's run lock cannot be taken, the call returns a skipped result at once.
 */
using System.Text.Json;
using LanveDex.Core.Api;
using LanveDex.Core.Config;
using LanveDex.Core.Connectivity;
using LanveDex.Core.Easeus;
using LanveDex.Core.Inventory;
using LanveDex.Core.Logging;
using LanveDex.Core.Rclone;
using LanveDex.Core.Sync;
using LanveDex.Core.State;

namespace LanveDex.Core.Engine;

/// <summary>Compare then real sync per pair.</summary>
public sealed class SyncEngine
{
    private readonly TenantConfig _config;
    private readonly FileAgentLogger _log;
    private readonly RcloneRunner _rclone;
    /// <summary>
    /// Optional UI sink; when null, progress goes only to the throttled reporting sink during
    /// transfers.
    /// </summary>
    private readonly ISyncProgressSink? _progress;

    public SyncEngine(TenantConfig config, FileAgentLogger log, RcloneRunner rclone, ISyncProgressSink? progress = null)
    {
        _config = config;
        _log = log;
        _rclone = rclone;
        _progress = progress;
    }

    public async Task<SyncResult> RunAsync(CancellationToken ct = default, SyncRunOptions? options = null)
    {
        // A null options argument means the default, so dangerous deletes stay off unless the
        // force-once flag below turns them on.
        options ??= new SyncRunOptions();
        var allowDangerousDeletes = options.AllowDangerousDeletes;
        // The lock is held for the whole method through the using declaration, including
        // inventory, state save and report. A null guard means the lock is taken, and the run
        // returns Skipped without touching rclone or the state file.
        using var guard = RunLock.TryAcquire(_config.TenantDir, "sync");
        if (guard is null)
        {
            _log.Warn("Sync skipped - another run active");
            return SyncResult.Skipped();
        }

        // The force-once flag is only consumed when deletes are not already allowed, so a caller
        // that passes AllowDangerousDeletes leaves the flag set for a later run.
        if (!allowDangerousDeletes && IniConfigStore.TryConsumeSyncForceOnce(_config.TenantDir))
        {
            allowDangerousDeletes = true;
            _log.Warn("SyncForceOnce=1 consumido — este sync permite deletes no NAS (proteccao desactivada).");
        }

        // This is the server name in the report; a missing EmpName becomes "unknown".
        var server = _config.EmpName ?? "unknown";
        var pairs = _config.Pairs.Where(p => p.Enabled).ToList();
        // Counters are boxed ints, so each update below casts, adds and stores back. The
        // protection list is filled in place through protectionLog.
        var summary = new Dictionary<string, object>
        {
            ["compared"] = 0,
            ["unchanged"] = 0,
            ["transferred"] = 0,
            ["deleted"] = 0,
            ["errors"] = 0,
            ["recent_local"] = new List<object>(),
            ["sync_protection"] = new List<object>(),
        };
        var ok = true;
        // Holds the message of the most recent failure. Each failing pair overwrites it, so with a
        // missing folder in pair 1 and a failed compare in pair 2, the final status is the compare
        // error.
        var status = "Success";
        var recentLocal = new List<Dictionary<string, object>>();

        await _rclone.ConfigureNasRemoteAsync(_config, ct);
        // Health is probed once, before any pair runs. Its nas_reachable value later decides
        // whether the inventory scan runs, even if a per-pair connectivity test failed in between.
        var health = await BuildHealthSnapshotAsync(ct);
        var live = new LiveSyncState { Phase = "starting", PairTotal = pairs.Count };
        var mcThrottle = new ThrottledMissionControlProgressSink();

        try
        {
            // The live state is only marked active when someone consumes it: a local sink or an
            // API key for remote progress.
            if (_progress is not null || !string.IsNullOrWhiteSpace(_config.ApiKey))
            {
                live.IsActive = true;
                Report(live);
            }
            var pairIdx = 0;
            var protectionLog = (List<object>)summary["sync_protection"];

            foreach (var pair in pairs)
            {
                pairIdx++;
                var local = pair.Local.TrimEnd('\\');
                // Both leading and trailing slashes are stripped so the remote path joins cleanly
                // after the remote name. "/a/b/" becomes "FENVANOR_NAS:a/b", and an empty or "/"
                // remote maps to the remote root.
                var remotePath = "FENVANOR_NAS:" + pair.Remote.TrimStart('/').TrimEnd('/');

                live.PairIndex = pairIdx;
                live.PairLabel = $"{local} -> {pair.Remote}";
                live.LocalRoot = local;
                live.Phase = "compare";
                Report(live);

                if (!Directory.Exists(local))
                {
                    ok = false;
                    status = $"Local folder not found: {local}";
                    summary["errors"] = (int)summary["errors"] + 1;
                    _log.Error(status);
                    continue;
                }

                // The process id and a GUID give each pair its own log file. The same path is
                // reused for the dry run and the real sync, so the dry-run file must be deleted
                // before the real run writes to it.
                var log = Path.Combine(FenvanorPaths.RcloneLogsDir(_config.TenantDir), $"sync_{Environment.ProcessId}_{Guid.NewGuid():N}.log");
                _log.Info("PAIR: " + local + " -> " + pair.Remote);

                // The dry run writes its planned actions to the log and changes nothing. The exit
                // code and the parsed log are both needed: one for failure, the other for counts.
                var code = await _rclone.RunAsync(new[] { "sync", local, remotePath, "--dry-run" }, log, ct: ct);
                var compare = RcloneLogParser.Parse(log);
                // Distinct guards against a path that appears more than once in the log being
                // counted twice.
                var cTrans = compare.ToTransfer.Distinct().Count();
                var cDel = compare.ToDelete.Distinct().Count();
                var cUnch = compare.Unchanged.Distinct().Count();

                _log.Info($"COMPARE: unchanged={cUnch} transfer={cTrans} delete={cDel}");

                // A failed compare counts toward summary "errors", as a missing folder or an
                // unreachable NAS do, and flips the overall status.
                if (code != 0)
                {
                    ok = false;
                    status = RcloneLogParser.FirstError(log) ?? $"Compare failed (exit {code})";
                    summary["errors"] = (int)summary["errors"] + 1;
                    _log.Error("Compare failed: " + status);
                    try { File.Delete(log); } catch { }
                    continue;
                }
                // The dry-run log has been read; removing it here keeps the early exits below from
                // leaving it behind, and the real sync's parse from mixing planned and actual entries.
                try { File.Delete(log); } catch { }

                // The guard sees the dry-run plan and the force flag. Its Action picks one of
                // three outcomes here: block the pair, run without deletes, or run normally. The
                // build of the sync arguments below also depends on it.
                var protection = SyncProtectionGuard.EvaluateWithPaths(_config.Protection, local, compare, allowDangerousDeletes);
                protectionLog.Add(protection.ToSummaryFragment());
                _log.Info("PROTECCAO: " + protection.Reason);

                // A blocked pair counts as an error and also marks both the summary and the health
                // snapshot, so the block shows up in the local state file and in the report.
                if (protection.Action == SyncProtectionAction.BlockRequireForce)
                {
                    ok = false;
                    status = protection.Reason + " Para continuar: Tray «Forcar sync perigoso» ou File.ini SyncForceOnce=1 (uma vez).";
                    summary["sync_protection_blocked"] = true;
                    summary["errors"] = (int)summary["errors"] + 1;
                    health["sync_protection_blocked"] = true;
                    health["sync_protection_reason"] = protection.Reason;
                    _log.Error(status);
                    continue;
                }

                if (protection.SuspiciousTransfers > 0)
                    _log.Warn($"Proteccao: {protection.SuspiciousTransfers} ficheiro(s) com extensao/nome suspeito nao serao enviados.");

                // With nothing to transfer or delete, the unchanged files still count as compared.
                // The NAS test and real sync are skipped.
                if (cTrans == 0 && cDel == 0)
                {
                    summary["compared"] = (int)summary["compared"] + cUnch;
                    summary["unchanged"] = (int)summary["unchanged"] + cUnch;
                    continue;
                }

                // When the plan holds only deletes and protection strips them, the real sync would
                // do nothing. The pair is skipped and the stripped deletes are added to
                // deletes_blocked, a key created on first use.
                if (cTrans == 0 && cDel > 0 && protection.Action == SyncProtectionAction.ProceedWithoutDeletes)
                {
                    var blocked = summary.TryGetValue("deletes_blocked", out var db) && db is int dbi ? dbi : 0;
                    summary["deletes_blocked"] = blocked + cDel;
                    _log.Warn($"Proteccao: {cDel} delete(s) no NAS bloqueados; nada a enviar.");
                    continue;
                }

                // The connectivity check runs only for pairs that have work to do, right before
                // the real sync.
                var (nasOk, nasMsg) = await NasConnectivity.TestAsync(_config, _rclone, ct);
                if (!nasOk)
                {
                    ok = false;
                    status = nasMsg;
                    summary["errors"] = (int)summary["errors"] + 1;
                    _log.Error("NAS inacessivel antes do sync: " + status);
                    continue;
                }

                live.Phase = "transfer";
                // The pending lists are cleared so entries from the previous pair's transfer do
                // not show for this one.
                live.PendingFiles.Clear();
                live.PendingDetails.Clear();
                Report(live);

                // The arguments come from the guard, so a ProceedWithoutDeletes decision or
                // suspicious-file exclusions are applied in the real command rather than checked
                // afterwards.
                var syncArgs = SyncProtectionGuard.BuildSyncCommandArgs(local, remotePath, protection, _config.Protection);
                var syncCode = await _rclone.RunLiveAsync(
                    syncArgs,
                    log,
                    live,
                    st =>
                    {
                        _progress?.OnProgress(st);
                        mcThrottle.FlushToMissionControlAsync(_config, st, ct);
                    },
                    ct);
                // Counts now come from what the real run logged (Copied, Deleted), not from the
                // dry-run plan. For example, 3 copied, 1 deleted and 40 unchanged add 44 to
                // compared.
                var plan = RcloneLogParser.Parse(log);
                var t = plan.Copied.Distinct().Count();
                var d = plan.Deleted.Distinct().Count();
                var u = plan.Unchanged.Distinct().Count();

                summary["compared"] = (int)summary["compared"] + t + d + u;
                summary["transferred"] = (int)summary["transferred"] + t;
                summary["deleted"] = (int)summary["deleted"] + d;
                summary["unchanged"] = (int)summary["unchanged"] + u;
                // The errors counter grows by the parsed log errors. A nonzero exit code on its
                // own changes ok and status but not this counter.
                summary["errors"] = (int)summary["errors"] + plan.Errors.Count;

                if (syncCode != 0)
                {
                    ok = false;
                    status = RcloneLogParser.FirstError(log) ?? "Sync failed";
                    _log.Error("SYNC FAILED: " + status);
                }
                else
                {
                    _log.Info(t + d == 0 ? $"PAIR in sync - {u} unchanged" : $"PAIR +{t} transferred, -{d} deleted");
                }

                // At most 20 copied files per pair are kept as candidates. The overall list is cut
                // to 5 after all pairs.
                foreach (var r in plan.Copied.Distinct().Take(20))
                {
                    var rel = r.Replace('/', Path.DirectorySeparatorChar);
                    var full = Path.Combine(local, rel);
                    long size = 0;
                    // A file no longer present locally keeps the current time and size 0 rather
                    // than being dropped.
                    var mtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    if (File.Exists(full))
                    {
                        var fi = new FileInfo(full);
                        size = fi.Length;
                        mtime = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    recentLocal.Add(new Dictionary<string, object>
                    {
                        ["file"] = Path.GetFileName(r),
                        ["path"] = r,
                        ["size"] = size,
                        ["status"] = "Transferred",
                        ["time"] = mtime,
                    });
                }

                // Removes the real-sync log once it has been parsed, so the logs directory does
                // not keep one file per pair per run.
                if (File.Exists(log))
                {
                    try
                    {
                        File.Delete(log);
                    }
                    catch
                    {
                    }
                }
            }
            // Marks the normal end of the pair loop. The finally block repeats the inactive state
            // so that a sink also sees the end after an exception or cancellation.
            live.Phase = "done";
            live.IsActive = false;
            Report(live);
        }
        finally
        {
            live.IsActive = false;
            // Clears the remote progress entry whether the loop ended normally or threw.
            await mcThrottle.ClearMissionControlAsync(_config, ct);
            _progress?.OnProgress(live);
        }

        if (recentLocal.Count > 0)
            summary["recent_local"] = recentLocal.OrderByDescending(x => x["time"]).Take(5).ToList();

        // The run succeeds only if no pair set ok to false; otherwise the last failure message
        // becomes the result.
        var final = ok ? "Success" : status;
        health["checked_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        // NAS inventory scan
        Dictionary<string, object?>? nasInventory = null;
        // The pattern match only passes for a boxed true, so a false or missing value skips the
        // inventory.
        if (health.GetValueOrDefault("nas_reachable") is true)
        {
            try
            {
                live.Phase = "inventory";
                live.CurrentFile = "A inventariar NAS via FTP...";
                Report(live);
                // Inventory failures are logged as warnings and leave nasInventory null, so the
                // report is still sent without that section.
                nasInventory = await NasInventoryEngine.ScanAsync(_config, _rclone, _log, ct);
                // The byte total is copied into health only when it is stored as a long; any other
                // type leaves health unchanged.
                if (nasInventory.TryGetValue("backup_remote_bytes", out var rb) && rb is long rbl)
                {
                    health["nas_backup_bytes"] = rbl;
                }
                if (nasInventory.TryGetValue("remote_file_count", out var rfc) && rfc is int count)
                {
                    _log.Info($"NAS inventory: {count} remote files");
                }
            }
            catch (Exception invEx)
            {
                _log.Warn("NAS inventory skipped: " + invEx.Message);
            }
        }

        // The state is saved before the report is sent, so the local file reflects the run even if
        // posting fails or throws.
        await SaveLocalSyncStateAsync(final, summary, health);
        await SendReportAsync(server, final, summary, health, pairs, recentLocal, nasInventory, ct);
        _log.Info($"Finished: {final} (transferred={summary["transferred"]} deleted={summary["deleted"]})");

        return new SyncResult(ok, final, summary, health);
    }

    /// <summary>
    /// Does nothing when no sink was given.
    /// </summary>
    private void Report(LiveSyncState state) => _progress?.OnProgress(state);

    private async Task<Dictionary<string, object?>> BuildHealthSnapshotAsync(CancellationToken ct)
    {
        // A TCP probe of the FTP port comes first; the rclone listing only runs if that succeeds,
        // so an unreachable host fails without starting rclone.
        var (nasOk, nasMsg) = await NasProbe.TryTcpAsync(_config.NasIp ?? "", _config.FtpPort, 8000, ct);
        if (nasOk)
        {
            try
            {
                await _rclone.ConfigureNasRemoteAsync(_config, ct);
                var log = Path.Combine(FenvanorPaths.RcloneLogsDir(_config.TenantDir), $"nas_test_{Environment.ProcessId}.log");
                // Lists the top level of the NAS remote as a login-and-list check; only a zero
                // exit code counts as reachable.
                var code = await _rclone.RunAsync(new[] { "lsd", "FENVANOR_NAS:", "--max-depth", "1" }, log, true, ct);
                nasOk = code == 0;
                // Takes the first error line rclone logged, falling back to a generic message when
                // none was found.
                if (!nasOk) nasMsg = RcloneLogParser.FirstError(log) ?? "NAS FTP test failed";
                if (File.Exists(log)) File.Delete(log);
            }
            catch (Exception ex)
            {
                nasOk = false;
                nasMsg = ex.Message;
            }
        }

        using var mcClient = new MissionControlClient(MissionControlClient.ResolveApiBase(), _config.ApiKey);
        var mcOk = await mcClient.PingAsync(ct);
        // Verify runs only after a successful ping, so cloud_reachable needs both to succeed.
        if (mcOk) mcOk = await mcClient.VerifyAsync(ct);

        var easeus = EaseusScanner.Scan(_config.Pairs, 36d, 72d);
        var health = new Dictionary<string, object?>
        {
            ["nas_reachable"] = nasOk,
            ["nas_error"] = nasOk ? null : nasMsg,
            ["cloud_reachable"] = mcOk,
            ["cloud_error"] = mcOk ? null : "Mission Control unreachable",
            ["machine"] = Environment.MachineName,
            ["install_dir"] = _config.TenantDir,
            ["tenant_id"] = _config.EmpName,
            ["agent_version"] = AgentVersion.Current,
            ["agent_runtime"] = "dotnet",
            ["heartbeat_mode"] = "smart",
        };
        // Backup-job entries are added only when the scan found at least one job; otherwise the
        // keys are absent rather than empty.
        if (easeus.Count > 0)
        {
            health["easeus_jobs"] = EaseusScanner.ToHealthList(easeus);
            health["easeus_summary"] = EaseusScanner.BuildSummary(easeus);
        }

        // Local volume disk space
        health["local_volumes"] = LocalVolumeStats(_config.Pairs);

        return health;
    }

    /// <summary>Collect free/total space for unique drive letters referenced by folder pairs.</summary>
    private static object? LocalVolumeStats(IEnumerable<FolderPair> pairs)
    {
        // The case-insensitive set makes "D:\Data" and "d:\Other" count as one volume, reported
        // under the first spelling seen ("D:").
        var seenRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var volumes = new List<object>();
        foreach (var pair in pairs.Where(x => x.Enabled))
        {
            // Only paths starting with a drive letter match; UNC and relative paths are skipped.
            var m = System.Text.RegularExpressions.Regex.Match(pair.Local, @"^[A-Za-z]:");
            if (!m.Success) continue;
            var driveRoot = m.Value;
            if (!seenRoots.Add(driveRoot)) continue;
            try
            {
                var di = new DriveInfo(driveRoot);
                // A drive that is not ready, or that throws while being read, is left out
                // silently.
                if (!di.IsReady) continue;
                volumes.Add(new Dictionary<string, object>
                {
                    ["letter"] = driveRoot,
                    ["label"] = di.VolumeLabel,
                    ["total_bytes"] = di.TotalSize,
                    ["free_bytes"] = di.AvailableFreeSpace,
                });
            }
            catch
            {
            }
        }
        // Null rather than an empty list when no volume could be read.
        return volumes.Count > 0 ? volumes : null;
    }

    private async Task SaveLocalSyncStateAsync(string final, Dictionary<string, object> summary, Dictionary<string, object?> health)
    {
        var state = new Dictionary<string, object?>
        {
            ["server"] = _config.EmpName,
            ["at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            ["status"] = final,
            ["agent_version"] = AgentVersion.Current,
            ["machine"] = Environment.MachineName,
            ["summary"] = summary,
            ["nas_reachable"] = health.GetValueOrDefault("nas_reachable"),
        };
        var path = FenvanorPaths.LocalSyncState(_config.TenantDir);
        // The whole file is replaced on each run; only the latest state is kept.
        var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(path, json);
    }

    private async Task SendReportAsync(
        string server,
        string final,
        Dictionary<string, object> summary,
        Dictionary<string, object?> health,
        List<FolderPair> pairs,
        List<Dictionary<string, object>> recentLocal,
        Dictionary<string, object?>? nasInventory,
        CancellationToken ct)
    {
        // Without an API key nothing is sent and no pending file is written.
        if (string.IsNullOrWhiteSpace(_config.ApiKey)) return;

        var payload = new Dictionary<string, object?>
        {
            ["server"] = server,
            ["status"] = final,
            ["sync_summary"] = summary,
            ["files"] = recentLocal,
            ["health"] = health,
            ["agent_version"] = AgentVersion.Current,
            ["folder_pairs"] = pairs.Select(p => new Dictionary<string, object?>
            {
                ["local"] = p.Local,
                ["remote"] = p.Remote.TrimStart('/').TrimEnd('/'),
                ["enabled"] = p.Enabled,
            }).ToList(),
            ["completed_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
        };

        if (nasInventory is not null)
            payload["nas_inventory"] = nasInventory;

        using var mc = new MissionControlClient(MissionControlClient.ResolveApiBase(), _config.ApiKey);
        var pendingPath = FenvanorPaths.PendingSyncReport(_config.TenantDir);
        // A successful post also removes any earlier pending report. On failure the pending file
        // is overwritten, so only the most recent unsent report is kept.
        if (await mc.PostSyncReportAsync(payload, ct))
        {
            _log.Info("Report sent to Mission Control.");
            if (File.Exists(pendingPath)) File.Delete(pendingPath);
        }
        else
        {
            await File.WriteAllTextAsync(pendingPath, JsonSerializer.Serialize(payload));
            _log.Warn("Sem internet - relatorio guardado localmente (envio na proxima heartbeat).");
        }
    }
}

public sealed record SyncResult(bool Success, string Status, Dictionary<string, object> Summary, Dictionary<string, object?> Health)
{
    /// <summary>
    /// A skipped run reports failure with empty summary and health, so callers cannot tell it from
    /// a failed run by Success alone.
    /// </summary>
    public static SyncResult Skipped() => new(false, "Skipped - already running", new(), new());
}

/// <summary>
/// With the default of false, deletes on the NAS stay under protection unless the force-once flag
/// allows them.
/// </summary>
public sealed record SyncRunOptions(bool AllowDangerousDeletes = false);
