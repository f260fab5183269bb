/*
 * Records and looks up the tenant folder. Register stores the full path in a marker file inside
 * the folder, in an HKLM registry value, and in the LANVEDEX_DIR variable at machine and user
 * level. The readers check either that registry value or the folder of the LanveDex service's
 * executable, and every result passes through NormalizeExistingDir.
 */
using Microsoft.Win32;

namespace LanveDex.Core.Config;

/// <summary>
/// Persistência da pasta do tenant (File.ini) — SYSTEM, tray e Setup usam a mesma fonte.
/// </summary>
public static class TenantDirStore
{
    public const string MarkerFileName = ".fenvanor-tenant-dir";
    private const string RegistryKeyPath = @"Software\Fenvanor\Agent";
    private const string RegistryValueName = "TenantDir";

    public static void Register(string tenantDir)
    {
        var full = Path.GetFullPath(tenantDir.Trim());
        Directory.CreateDirectory(full);

        // The marker write is not guarded, so its failure propagates. The registry and variable
        // writes below are best effort, and their errors, such as missing admin rights, are
        // ignored.
        File.WriteAllText(Path.Combine(full, MarkerFileName), full + Environment.NewLine,
            new System.Text.UTF8Encoding(false));

        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath, writable: true);
            key?.SetValue(RegistryValueName, full, RegistryValueKind.String);
        }
        catch { }

        try
        {
            // Machine and user variables are persisted for new processes and do not change this
            // process's own environment.
            Environment.SetEnvironmentVariable("LANVEDEX_DIR", full, EnvironmentVariableTarget.Machine);
        }
        catch { }

        try
        {
            Environment.SetEnvironmentVariable("LANVEDEX_DIR", full, EnvironmentVariableTarget.User);
        }
        catch { }
    }

    public static string? TryReadRegistry()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
            return NormalizeExistingDir(key?.GetValue(RegistryValueName) as string);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Pasta de instalação do serviço (ImagePath), onde o Setup grava o tenant.</summary>
    public static string? TryReadFromServiceInstall()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\LanveDex");
            var imagePath = key?.GetValue("ImagePath") as string;
            if (string.IsNullOrWhiteSpace(imagePath))
                return null;

            // ImagePath may be quoted and followed by arguments: a quoted path runs to its closing
            // quote, an unquoted one to the first space.
            imagePath = imagePath.Trim();
            // For example, "C:\Apps\LanveDex\svc.exe" -run gives C:\Apps\LanveDex\svc.exe, and its
            // folder is then checked.
            var exe = imagePath.StartsWith('"') ? imagePath[1..].Split('"', 2)[0] : imagePath.Split(' ', 2)[0];
            if (string.IsNullOrWhiteSpace(exe))
                return null;

            return NormalizeExistingDir(Path.GetDirectoryName(exe));
        }
        catch
        {
            return null;
        }
    }

    public static string? NormalizeExistingDir(string? dir)
    {
        if (string.IsNullOrWhiteSpace(dir))
            return null;
        try
        {
            var full = Path.GetFullPath(dir.Trim());
            // Returns a folder only if it exists and contains File.ini. Paths that make
            // GetFullPath throw also give null.
            if (!Directory.Exists(full))
                return null;
            if (!File.Exists(Path.Combine(full, "File.ini")))
                return null;
            return full;
        }
        catch
        {
            return null;
        }
    }
}
