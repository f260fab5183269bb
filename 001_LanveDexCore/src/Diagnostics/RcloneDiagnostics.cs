using LanveDex.Core.Rclone;

namespace LanveDex.Core.Diagnostics;

public static class RcloneDiagnostics
{
    public static async Task<(bool Ok, string Version)> TestAsync(string tenantDir, RcloneRunner rclone)
    {
        if (!RcloneInstaller.IsReady(tenantDir))
            return (false, "rclone.exe not found — use Instalar rclone");

        // A nonzero exit still counts as Ok whenever rclone printed a line, so Ok means "rclone
        // answered" rather than "exit 0".
        var (code, stdout, stderr) = await rclone.RunCliAsync(["version"]);
        var firstLine = stdout.Split('\n').FirstOrDefault()?.Trim();
        if (string.IsNullOrEmpty(firstLine))
            firstLine = stderr.Trim();
        var ok = code == 0 || !string.IsNullOrEmpty(firstLine);
        if (code != 0 && string.IsNullOrEmpty(firstLine))
            firstLine = $"exit {code}";
        return (ok, firstLine ?? "?");
    }
}
