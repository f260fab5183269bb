using System.ServiceProcess;

namespace LanveDex.Core.Scheduling;

/// <summary>
/// The service and the Fenvanor scheduled tasks both run heartbeat and sync; this tells the UI when
/// both are set up. Where the service manager is absent (not Windows) the service reads as not
/// installed.
/// </summary>
public static class ScheduleConflictDetector
{
    public static bool IsServiceRunning() => QueryService() == ServiceControllerStatus.Running;

    public static bool IsServiceInstalled() => QueryService() is not null;

    public static bool HasActiveScheduledTasks() => TaskScheduleInstaller.ListFenvanorTaskNames().Count > 0;

    public static bool ShouldShowTaskRemovalPanel() => HasActiveScheduledTasks();

    public static string TaskSchedulerStatusLine()
    {
        var names = TaskScheduleInstaller.ListFenvanorTaskNames();
        return names.Count == 0 ? "Tarefas: nenhuma" : $"Tarefas: {names.Count} activa(s)";
    }

    /// <summary>A warning only while the running service and Fenvanor tasks would both run heartbeat and sync.</summary>
    public static string? GetAutomationBanner() =>
        IsServiceRunning() && HasActiveScheduledTasks()
            ? "Servico LanveDex e tarefas Fenvanor no Task Scheduler activos: heartbeat e sync duplicados — remova as tarefas em Automatico."
            : null;

    /// <summary>Asked before installing tasks: null when no service would run the same jobs.</summary>
    public static string? DuplicateScheduleWarning() =>
        IsServiceInstalled()
            ? $"{WindowsServiceStatus.Describe()}. O servico ja faz heartbeat e sync; tarefas agendadas iriam duplica-los."
            : null;

    private static ServiceControllerStatus? QueryService()
    {
        try
        {
            using var svc = new ServiceController(WindowsServiceStatus.ServiceName);
            return svc.Status;
        }
        catch (Exception e) when (e is InvalidOperationException or PlatformNotSupportedException)
        {
            return null;
        }
    }
}
