/*
 * Creates Windows shortcuts to the tray executable in a tenant directory, one on the desktop and
 * one in the Startup folder, through the WScript.Shell COM object. Both public methods resolve the
 * directory to a full path and silently do nothing when the executable is absent. Every failure
 * while building the link is swallowed.
 */
namespace LanveDex.Core.Branding;

/// <summary>Cria atalhos do Windows à aplicação Fenvanor.</summary>
public static class FenvanorShortcuts
{
    public static void CreateDesktopShortcut(string tenantDir, string? label = null)
    {
        var dir = Path.GetFullPath(tenantDir);
        var exe = FenvanorPaths.TrayExePath(dir);
        if (!File.Exists(exe))
            return;

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var title = label ?? "Fenvanor Backups";
        // With no label, the desktop link is named "Fenvanor Backups.lnk".
        var lnk = Path.Combine(desktop, title + ".lnk");
        CreateShellLink(lnk, exe, dir, "Fenvanor Backups — painel e testes");
    }

    public static void CreateStartupShortcut(string tenantDir)
    {
        var dir = Path.GetFullPath(tenantDir);
        var exe = FenvanorPaths.TrayExePath(dir);
        if (!File.Exists(exe))
            return;

        var startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        // Startup-folder shortcuts run at user logon, and this one always has the fixed name.
        var lnk = Path.Combine(startup, "Fenvanor Backups.lnk");
        CreateShellLink(lnk, exe, dir, "Fenvanor Backups");
    }

    private static void CreateShellLink(string linkPath, string targetExe, string workingDir, string description)
    {
        try
        {
            // The ProgID lookup returns null where the COM class is not registered; the throw
            // lands in the catch below.
            var shellType = Type.GetTypeFromProgID("WScript.Shell")
                ?? throw new InvalidOperationException("WScript.Shell unavailable");
            // dynamic binds the COM members at run time, since no typed interop is referenced.
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = shell.CreateShortcut(linkPath);
            shortcut.TargetPath = targetExe;
            shortcut.WorkingDirectory = workingDir;
            // Style 1 asks for a normal window.
            shortcut.WindowStyle = 1;
            shortcut.Description = description;
            // ",0" takes the first icon embedded in the executable.
            shortcut.IconLocation = targetExe + ",0";
            shortcut.Save();
        }
        catch
        {
            // Atalho é opcional.
        }
    }
}
