/*
 * Checks that the NAS named in a tenant's File.ini can be reached over FTP. It moves from config
 * checks to a TCP probe and then to a real rclone listing. It stops at the first step that fails
 * and returns that step's reason as the detail text. EnsureRcloneAsync only passes through to the
 * installer.
 */
using System.Net.Sockets;
using LanveDex.Core.Config;
using LanveDex.Core.Logging;
using LanveDex.Core.Rclone;
using LanveDex.Core.Security;

namespace LanveDex.Core.Connectivity;

public static class NasConnectivity
{
    /// <summary>
    /// Returns Ok only after every step passes. Any exception thrown while configuring or running
    /// rclone comes back as (false, message) and never reaches the caller.
    /// </summary>
    public static async Task<(bool Ok, string Detail)> TestAsync(TenantConfig config, RcloneRunner rclone, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(config.NasIp))
            return (false, "NAS_IP em falta em File.ini");

        var (pass, passOk, passErr) = FtpPassword.TryGetPlain(config);
        if (!passOk)
            return (false, passErr ?? "Password FTP em falta");

        var (tcpOk, tcpDetail) = await NasProbe.TryTcpAsync(config.NasIp, config.FtpPort, 8000, ct);
        if (!tcpOk)
            return (false, tcpDetail);

        if (!RcloneInstaller.IsReady(config.TenantDir))
            return (false, "rclone.exe not found — use Instalar rclone");

        if (string.IsNullOrWhiteSpace(config.Username))
            return (false, "Username FTP em falta — separador Ligacao, user backups, Guardar.");

        try
        {
            // The lsd below lists the FENVANOR_NAS: remote that this call sets up from the config,
            // so this call has to run first.
            await rclone.ConfigureNasRemoteAsync(config, ct);
            // The process id in the log name keeps concurrent agents from writing to the same
            // file. quickProbe keeps this listing to few workers and short timeouts.
            var log = Path.Combine(FenvanorPaths.RcloneLogsDir(config.TenantDir), $"gui_nas_test_{Environment.ProcessId}.log");
            var code = await rclone.RunAsync(["lsd", "FENVANOR_NAS:", "--max-depth", "1"], log, quickProbe: true, ct);
            if (code != 0)
            {
                var err = RcloneLogParser.FirstError(log) ?? "NAS FTP test failed";
                return (false, err);
            }

            return (true, $"NAS OK — FTP {config.Username}@{config.NasIp}:{config.FtpPort}");
        }
        catch (Exception e)
        {
            return (false, e.Message);
        }
    }

    public static async Task EnsureRcloneAsync(string tenantDir, FileAgentLogger log, CancellationToken ct = default)
        => await RcloneInstaller.EnsureAsync(tenantDir, log, ct);
}
