/*
 * Makes sure the tenant folder holds an rclone executable, downloading the current Windows amd64
 * zip only when the executable is absent. The archive is saved to the tenant folder and extracted
 * to a uniquely named temporary folder, and the first rclone.exe found at any depth is copied to
 * the expected path; cleanup failures are ignored.
 */
using System.IO.Compression;
using LanveDex.Core.Logging;

namespace LanveDex.Core.Rclone;

public static class RcloneInstaller
{
    private const string ZipUrl = "https://downloads.rclone.org/rclone-current-windows-amd64.zip";

    public static async Task EnsureAsync(string tenantDir, FileAgentLogger log, CancellationToken ct = default)
    {
        var exe = FenvanorPaths.RcloneExe(tenantDir);
        if (File.Exists(exe))
            return;

        log.Info("Downloading rclone...");
        Directory.CreateDirectory(tenantDir);
        var zipPath = Path.Combine(tenantDir, "rclone.zip");
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        await using (var fs = File.Create(zipPath))
            await (await http.GetStreamAsync(ZipUrl, ct)).CopyToAsync(fs, ct);

        var extract = Path.Combine(tenantDir, "rclone_extract_" + Guid.NewGuid().ToString("N")[..8]);
        ZipFile.ExtractToDirectory(zipPath, extract);
        var found = Directory.GetFiles(extract, "rclone.exe", SearchOption.AllDirectories).FirstOrDefault()
                    ?? throw new InvalidOperationException("rclone.exe not found in downloaded zip");
        File.Copy(found, exe, overwrite: true);
        try { Directory.Delete(extract, recursive: true); } catch { /* ignore */ }
        try { File.Delete(zipPath); } catch { /* ignore */ }
        log.Info("Rclone installed.");
    }

    /// <summary>
    /// True once the executable exists at the path EnsureAsync fills.
    /// </summary>
    public static bool IsReady(string tenantDir) => File.Exists(FenvanorPaths.RcloneExe(tenantDir));
}
