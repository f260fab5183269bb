/*
 * Checks the server's release for a channel and, when it is newer than the running version, passes
 * it to AgentUpdateCoordinator to update both the service and the tray.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LanveDex.Core.Api;
using LanveDex.Core.Logging;

namespace LanveDex.Core.Engine;

/// <summary>Atualizacao completa (servico + tray) pelo servidor.</summary>
public static class AgentSelfUpdater
{
    public static async Task<(bool Success, string Detail)> ApplyReleaseAsync(
        string channel,
        string tenantDir,
        int? trayProcessId = null,
        CancellationToken ct = default)
    {
        var rel = await MissionControlClient.FetchReleaseInfoAsync(channel, ct);
        // A missing release or a blank version is reported as a failure.
        if (rel == null || string.IsNullOrWhiteSpace(rel.Version))
            return (false, "Release nao disponivel no servidor.");
        // An equal version, compared case-insensitively, counts as success and nothing is
        // downloaded.
        if (string.Equals(rel.Version, AgentVersion.Current, StringComparison.OrdinalIgnoreCase))
            return (true, $"Ja esta na v{AgentVersion.Current}.");
        // A server version that AgentVersion.IsNewer does not rank above the local one, for
        // example when the local build is ahead, is reported as a failure.
        if (!AgentVersion.IsNewer(rel.Version, AgentVersion.Current))
            return (false, $"Servidor tem v{rel.Version}; local v{AgentVersion.Current} (ja mais recente).");

        // The logger is optional; if creating it throws, the update continues with a null logger.
        FileAgentLogger? log = null;
        try
        {
            log = new FileAgentLogger(tenantDir);
        }
        catch { }

        // serviceOnly keeps its default of false, so every artifact is applied and the tray
        // process id is passed through.
        return await AgentUpdateCoordinator.ApplyReleaseAsync(rel, tenantDir, trayProcessId, log: log, ct: ct);
    }
}
