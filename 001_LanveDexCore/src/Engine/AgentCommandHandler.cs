/*
 * Runs a batch of remote commands for this agent one after another and reports each outcome to the
 * MissionControl API. ExecuteAsync opens one API client for the whole batch, picks a handler from
 * the command's type string, and then posts that command's result with a success flag. The success
 * flag stays false for unknown types and for anything that throws. compare_offsite and
 * rescan_inventory also post an inventory update before the result. update_agent goes through
 * HandleUpdateAgentAsync, which turns the JSON payload into binary artifacts and throws on failure
 * so the shared catch reports it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanveDex.Core.Api;
using LanveDex.Core.Config;
using LanveDex.Core.Inventory;
using LanveDex.Core.Logging;
using LanveDex.Core.Offsite;
using LanveDex.Core.Rclone;

namespace LanveDex.Core.Engine;

/// <summary>Processa comandos remotos (ex.: compare_offsite).</summary>
public static class AgentCommandHandler
{
    public static async Task ExecuteAsync(
        TenantConfig config,
        FileAgentLogger log,
        RcloneRunner rclone,
        IReadOnlyList<AgentCommand> commands,
        CancellationToken ct)
    {
        // An empty batch returns before the API client is created, so nothing is sent.
        if (commands.Count == 0)
            return;

        // This name identifies the agent in every post of the batch; it falls back to "unknown"
        // when EmpName is null.
        var server = config.EmpName ?? "unknown";
        // A single client serves the whole loop and is disposed once, after the last command's
        // result is posted.
        using var api = new MissionControlClient(MissionControlClient.ResolveApiBase(), config.ApiKey);

        foreach (var cmd in commands)
        {
            // Only branches that run to completion set this to true; the default branch and the
            // catch leave it false.
            bool success = false;
            object? result;
            try
            {
                switch (cmd.Type)
                {
                    case "update_agent":
                        (success, result) = await HandleUpdateAgentAsync(config, log, cmd, ct);
                        break;
                    case "compare_offsite":
                    {
                        var payload = cmd.Payload ?? throw new InvalidOperationException("payload em falta");
                        var compareResult = await new OffsiteCompareEngine(config, log, rclone).CompareAsync(payload, ct);
                        // Success needs an "ok" entry that is a boxed bool true; a missing key or
                        // a string such as "true" gives false. The compare result is still posted
                        // as an inventory update either way.
                        success = compareResult.TryGetValue("ok", out var ok) && ok is bool b && b;
                        await api.PostInventoryUpdateAsync(server, compareResult, ct);
                        result = compareResult;
                        break;
                    }
                    case "rescan_inventory":
                    {
                        // Configures the NAS remote from this tenant's config before the scan that
                        // uses rclone.
                        await rclone.ConfigureNasRemoteAsync(config, ct);
                        var inventory = await NasInventoryEngine.ScanAsync(config, rclone, log, ct);
                        var health = new Dictionary<string, object?>
                        {
                            ["nas_reachable"] = true,
                            ["rescan"] = true,
                            ["checked_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        };
                        await api.PostInventoryUpdateAsync(server, new Dictionary<string, object?>
                        {
                            ["nas_inventory"] = inventory,
                            ["health"] = health
                        }, ct);
                        success = true;
                        // The file count is null when the inventory has no "remote_file_count"
                        // entry.
                        result = new { detail = "Inventario NAS enviado", files = inventory.GetValueOrDefault("remote_file_count") };
                        break;
                    }
                    case "force_sync":
                        // Only stores a flag in the tenant config; no sync runs here.
                        IniConfigStore.SetSyncForceOnce(config.TenantDir, true);
                        success = true;
                        result = new
                        {
                            detail = "SyncForceOnce=1 — o proximo sync pode aplicar deletes no NAS (proteccao ignorada uma vez).",
                        };
                        break;
                    default:
                        // An unknown type is reported rather than thrown, and success stays false.
                        result = new { detail = $"Comando nao implementado: {cmd.Type}" };
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message goes back to the server; the same message is logged
                // locally.
                result = new { detail = ex.Message };
                log.Error($"Command {cmd.Type} failed: {ex.Message}");
            }

            // Results are posted in command order; if this post throws, the remaining commands in
            // the batch are not processed.
            await api.PostCommandResultAsync(server, cmd.Id, success, result, ct);
        }
    }

    /// <summary>
    /// Validates the update_agent payload, applies the binaries with a service restart, and
    /// converts any failure into an exception.
    /// </summary>
    private static async Task<(bool Success, object? Result)> HandleUpdateAgentAsync(
        TenantConfig config,
        FileAgentLogger log,
        AgentCommand cmd,
        CancellationToken ct)
    {
        var payload = cmd.Payload ?? throw new InvalidOperationException("payload em falta");
        // A missing property yields null. GetString throws InvalidOperationException when the
        // property is not a JSON string or null, and the caller's catch reports it.
        var url = payload.TryGetProperty("url", out var u) ? u.GetString() : null;
        var sha = payload.TryGetProperty("sha256", out var s) ? s.GetString()?.ToLowerInvariant() : null;
        var ver = payload.TryGetProperty("version", out var v) ? v.GetString() : null;
        // Uses the service executable name when "filename" is absent, and also when it is present
        // but null, through the fallback on the next line.
        var filename = payload.TryGetProperty("filename", out var f) ? f.GetString() : "LanveDex.Service.exe";
        var artifacts = AgentBinaryUpdater.ParseArtifactsFromPayload(payload, url ?? "", sha, filename ?? "LanveDex.Service.exe");
        // An empty artifact list is treated as missing input and reported as a failure.
        if (artifacts.Count == 0)
            throw new InvalidOperationException("url ou artifacts em falta");

        log.Info($"Agent update v{ver}: {artifacts.Count} binario(s)");
        // Restarts the service, does not wait for a tray process, and does not request elevation.
        var (ok, detail) = await AgentBinaryUpdater.ApplyArtifactsAsync(config.TenantDir, artifacts, log, restartService: true, waitForTrayProcessId: null, elevateForServiceControl: false, ct: ct);
        // Throwing here makes ExecuteAsync post the updater's detail with success false.
        if (!ok)
            throw new InvalidOperationException(detail);

        // updated_to_version is null when the payload had no "version".
        return (true, new { detail, updated_to_version = ver });
    }
}
