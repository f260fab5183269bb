/*
 * Installs the agent as an auto-start Windows service by calling sc.exe, and stops it when its
 * files must be replaced. Install stops any running instance and deletes the old registration,
 * ignoring failure there, then creates, describes and starts the service. Every sc.exe step except
 * the delete throws when it fails.
 */
using System.Diagnostics;
using System.ServiceProcess;

namespace LanveDex.Core.Scheduling;

public static class WindowsServiceInstaller
{
    public const string ServiceName = "LanveDex";

    /// <summary>Para o serviço antes de substituir ficheiros (evita Access denied / ficheiro bloqueado).</summary>
    public static void StopForFileUpdate(TimeSpan? timeout = null)
    {
        // Waits up to 90 seconds by default; a stop that does not finish in time throws
        // System.ServiceProcess.TimeoutException to the caller.
        var wait = timeout ?? TimeSpan.FromSeconds(90);
        try
        {
            using var svc = new ServiceController(ServiceName);
            if (svc.Status == ServiceControllerStatus.Stopped)
                return;
            if (svc.Status == ServiceControllerStatus.StopPending)
            {
                svc.WaitForStatus(ServiceControllerStatus.Stopped, wait);
                return;
            }
            svc.Stop();
            svc.WaitForStatus(ServiceControllerStatus.Stopped, wait);
        }
        catch (InvalidOperationException)
        {
            // Não instalado
        }
    }

    public static void Install(string serviceExePath, string? displayName = null)
    {
        if (!File.Exists(serviceExePath))
            throw new FileNotFoundException("Service executable not found", serviceExePath);

        StopForFileUpdate();

        var bin = $@"""{serviceExePath}""";
        // Double quotes are removed so the name cannot break the quoted DisplayName argument.
        var name = (displayName ?? "Fenvanor Backups Agent").Replace("\"", "");
        TrySc($"delete {ServiceName}");
        RunSc($"create {ServiceName} binPath= {bin} start= auto DisplayName= \"{name}\"");
        RunSc($@"description {ServiceName} ""Fenvanor Backups - heartbeat e sync (BRITENO)""");
        RunSc($"start {ServiceName}");
    }

    private static void TrySc(string args)
    {
        try
        {
            RunSc(args);
        }
        catch
        {
            /* ignore */
        }
    }

    private static void RunSc(string args)
    {
        var psi = new ProcessStartInfo("sc.exe", args)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("sc.exe failed to start");
        // Stderr is read to the end before waiting, and on a non-zero exit its text becomes the
        // exception message; with no stderr text, the exit code is reported instead.
        var err = proc.StandardError.ReadToEnd();
        proc.WaitForExit(15_000);
        if (proc.ExitCode != 0 && !string.IsNullOrWhiteSpace(err))
            throw new InvalidOperationException(err.Trim());
        if (proc.ExitCode != 0)
            throw new InvalidOperationException($"sc.exe exit {proc.ExitCode}");
    }
}
