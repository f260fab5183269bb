/*
 * Controls the agent's Windows service from the tray: status text comes from WindowsServiceStatus,
 * start and stop are skipped when the service is already in the target state and otherwise wait up
 * to 30 seconds for it, and installation runs a command script with elevation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using LanveDex.Core.Scheduling;

namespace LanveDex.Tray;

public static class WindowsServiceHelper
{
    public const string ServiceName = WindowsServiceInstaller.ServiceName;

    public static string DescribeStatus() => WindowsServiceStatus.Describe();

    public static void StartService()
    {
        using var sc = new ServiceController(ServiceName);
        if (sc.Status == ServiceControllerStatus.Running)
            return;
        sc.Start();
        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
    }

    public static void StopService()
    {
        using var sc = new ServiceController(ServiceName);
        if (sc.Status == ServiceControllerStatus.Stopped)
            return;
        sc.Stop();
        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
    }

    public static int RunInstallScript(string tenantDir)
    {
        // The tenant folder's script takes precedence; the copy beside the application is only a
        // fallback.
        var cmd = Path.Combine(tenantDir, "Instalar-servico.cmd");
        if (!File.Exists(cmd))
            cmd = Path.Combine(AppContext.BaseDirectory, "Instalar-servico.cmd");
        if (!File.Exists(cmd))
            throw new FileNotFoundException("Instalar-servico.cmd nao encontrado", cmd);

        var psi = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c \"{cmd}\"",
            Verb = "runas",
            UseShellExecute = true
        };
        using var p = Process.Start(psi);
        // Returns the elevated process's id without waiting for it to finish, or 0 when no process
        // object is returned.
        return p?.Id ?? 0;
    }
}
