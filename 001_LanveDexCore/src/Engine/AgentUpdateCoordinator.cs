/*
 * Decides when and what to update from the server's release info. FetchPendingUpdateAsync keeps
 * only releases that are newer and have something to download. ApplyReleaseAsync turns a release
 * into an artifact list and hands it to AgentBinaryUpdater. TryAutoUpdateServiceAsync limits
 * checks with a timestamp file in the tenant's Logs folder, writes that timestamp before fetching,
 * and updates only the service executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanveDex.Core.Api;
using LanveDex.Core.Logging;

namespace LanveDex.Core.Engine;

/// <summary>Auto-update do servico (heartbeat) e do tray.</summary>
public static class AgentUpdateCoordinator
{
    /// <summary>
    /// Example: if the last check was at 10:00 UTC, a call at 13:59 is skipped and a call at 14:00
    /// proceeds.
    /// </summary>
    private static readonly TimeSpan MinCheckInterval = TimeSpan.FromHours(4);

    public static async Task<AgentReleaseInfo?> FetchPendingUpdateAsync(CancellationToken ct = default)
    {
        var rel = await MissionControlClient.FetchReleaseInfoAsync(AgentUpdateChannels.Resolve(), ct);
        if (rel == null || string.IsNullOrWhiteSpace(rel.Version))
            return null;
        if (!AgentVersion.IsNewer(rel.Version, AgentVersion.Current))
            return null;
        // A release with neither an artifact list nor a single URL is treated as nothing to
        // install.
        if (rel.Artifacts.Count == 0 && string.IsNullOrWhiteSpace(rel.Url))
            return null;
        return rel;
    }

    public static async Task<(bool Success, string Detail)> ApplyReleaseAsync(
        AgentReleaseInfo rel,
        string tenantDir,
        int? trayProcessId = null,
        bool serviceOnly = false,
        FileAgentLogger? log = null,
        CancellationToken ct = default)
    {
        // The artifact list takes precedence. Otherwise one artifact is built from Url and
        // Filename, which both have to be set. Otherwise the list is empty.
        IReadOnlyList<AgentReleaseArtifact> artifacts = rel.Artifacts.Count > 0
            ? rel.Artifacts
            : !string.IsNullOrWhiteSpace(rel.Url) && !string.IsNullOrWhiteSpace(rel.Filename)
                ? new[] { new AgentReleaseArtifact(rel.Filename, rel.Url, rel.Sha256) }
                : Array.Empty<AgentReleaseArtifact>();

        if (serviceOnly)
        {
            // Filters by exact file name, ignoring case, so the tray binary is left untouched.
            artifacts = artifacts.Where(a => a.Filename.Equals("LanveDex.Service.exe", StringComparison.OrdinalIgnoreCase)).ToList();
            if (artifacts.Count == 0)
                return (false, "Servidor nao publicou LanveDex.Service.exe.");
            // Drops the tray process id so the updater does not wait on the tray.
            trayProcessId = null;
        }

        // Elevation for service control is requested only for a full update; a service-only update
        // runs without it.
        return await AgentBinaryUpdater.ApplyArtifactsAsync(tenantDir, artifacts, log, restartService: true, trayProcessId, elevateForServiceControl: !serviceOnly, ct: ct);
    }

    /// <summary>Heartbeat: verifica e aplica update so do executavel do servico (evita locks do tray).</summary>
    public static async Task<(bool Attempted, string Detail)> TryAutoUpdateServiceAsync(
        string tenantDir,
        FileAgentLogger log,
        CancellationToken ct = default)
    {
        if (!ShouldCheckNow(tenantDir))
            return (false, "skip-interval");

        // The marker is written before fetching, so a failed fetch or a failed apply still waits
        // the full interval before the next try.
        TouchCheckMarker(tenantDir);
        var rel = await FetchPendingUpdateAsync(ct);
        if (rel == null)
            return (false, "up-to-date");

        log.Info($"Nova versao no servidor: v{rel.Version} (canal {rel.Channel}, local v{AgentVersion.Current})");
        // The first returned value is the apply result, so a failed apply also returns false; the
        // Detail text tells it apart from "skip-interval" and "up-to-date".
        var (ok, detail) = await ApplyReleaseAsync(rel, tenantDir, serviceOnly: true, log: log, ct: ct);
        if (ok)
            log.Info(detail);
        else
            log.Warn(detail);
        return (ok, detail);
    }

    private static bool ShouldCheckNow(string tenantDir)
    {
        var path = CheckMarkerPath(tenantDir);
        // With no marker file, as on first run, the check proceeds.
        if (!File.Exists(path))
            return true;
        try
        {
            var raw = File.ReadAllText(path).Trim();
            // RoundtripKind keeps the UTC kind from the "O" format that TouchCheckMarker writes;
            // unreadable contents trigger a check.
            if (!DateTime.TryParse(raw, null, System.Globalization.DateTimeStyles.RoundtripKind, out var last))
                return true;
            // A marker time in the future gives a negative difference, so checks are skipped until
            // that time has passed.
            return DateTime.UtcNow - last.ToUniversalTime() >= MinCheckInterval;
        }
        catch
        {
            // Read errors also trigger a check rather than blocking updates.
            return true;
        }
    }

    private static void TouchCheckMarker(string tenantDir)
    {
        try
        {
            // Creates the logs directory before writing. Write errors are swallowed, so the next
            // call finds no fresh marker and checks again.
            Directory.CreateDirectory(FenvanorPaths.LogsDir(tenantDir));
            File.WriteAllText(CheckMarkerPath(tenantDir), DateTime.UtcNow.ToString("O"));
        }
        catch { }
    }

    private static string CheckMarkerPath(string tenantDir) =>
        Path.Combine(tenantDir, "Logs", "fenvanor-update-check.txt");
}
