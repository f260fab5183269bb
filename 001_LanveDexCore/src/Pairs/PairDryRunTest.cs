/*
 * Previews a folder pair by running rclone copy with --dry-run from the local folder to the
 * configured remote, then counting what the log parser reports. The remote is re-created first,
 * and the per-process JSON log is parsed and then deleted.
 */
using LanveDex.Core.Config;
using LanveDex.Core.Rclone;

namespace LanveDex.Core.Pairs;

/// <param name="Transfer">Copiar (ficheiros a transferir)</param>
/// <param name="Delete">Apagar no destino (remoto)</param>
public sealed record DryRunResult(bool Ok, int Transfer, int Delete, int Unchanged, string? Errors);

public static class PairDryRunTest
{
    public static async Task<DryRunResult> RunAsync(TenantConfig config, FolderPair pair, RcloneRunner rclone, CancellationToken ct = default)
    {
        await rclone.ConfigureNasRemoteAsync(config, ct);
        var log = Path.Combine(FenvanorPaths.RcloneLogsDir(config.TenantDir), $"dryrun_{Environment.ProcessId}.log");
        if (File.Exists(log))
            File.Delete(log);

        var remote = "FENVANOR_NAS:" + pair.Remote.TrimStart('/');
        var code = await rclone.RunAsync([
            "copy", pair.Local.TrimEnd('\\'), remote, "--dry-run"
        ], log, quickProbe: false, ct);

        var plan = RcloneLogParser.Parse(log);
        // Distinct, because one file can be logged more than once.
        var toTransfer = plan.ToTransfer.Distinct().Count();
        var toDelete = plan.ToDelete.Distinct().Count();
        var unchanged = plan.Unchanged.Distinct().Count();
        var errors = string.Join(" | ", plan.Errors.Distinct());
        if (code != 0 && string.IsNullOrWhiteSpace(errors))
            errors = RcloneLogParser.FirstError(log) ?? $"rclone exited with code {code}";

        // A non-zero exit still counts as success when the log listed any file; e.g. exit code 1
        // with 3 planned transfers gives Ok true, while exit code 1 with nothing listed gives Ok
        // false.
        var ok = code == 0 || toTransfer + toDelete + unchanged > 0;
        try { File.Delete(log); } catch { /* ignore */ }

        return new DryRunResult(ok, toTransfer, toDelete, unchanged, errors);
    }
}
