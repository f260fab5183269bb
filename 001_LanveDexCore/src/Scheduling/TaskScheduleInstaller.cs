using System.ComponentModel;
using System.Diagnostics;
using LanveDex.Core.Config;
using LanveDex.Core.Logging;

namespace LanveDex.Core.Scheduling;

/// <summary>
/// Task Scheduler alternative to the service: a heartbeat task every HeartbeatHours and a daily
/// sync task at SyncAt, both running LanveDex.Service.exe through schtasks.exe.
/// </summary>
public static class TaskScheduleInstaller
{
    public const string HeartbeatTaskName = "Fenvanor Heartbeat";
    public const string SyncTaskName = "Fenvanor Sync";
    private const string TaskPrefix = "Fenvanor";

    /// <summary>Empty where schtasks.exe can't be run (not Windows) or the query fails.</summary>
    public static IReadOnlyList<string> ListFenvanorTaskNames()
    {
        try
        {
            var (code, stdout, _) = RunSchtasks(["/Query", "/FO", "CSV", "/NH"]);
            if (code != 0)
                return [];
            // The first CSV column is the task path, e.g. "\Fenvanor Sync".
            return stdout.Split('\n')
                .Select(l => l.Trim().Split(',')[0].Trim('"').TrimStart('\\'))
                .Where(n => n.StartsWith(TaskPrefix, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Win32Exception)
        {
            return [];
        }
    }

    public static string DescribeTaskSchedulerOnly()
    {
        var names = ListFenvanorTaskNames();
        return names.Count == 0
            ? "Sem tarefas Fenvanor"
            : "Tarefas Fenvanor: " + string.Join(", ", names);
    }

    public static void RemoveAll()
    {
        foreach (var name in ListFenvanorTaskNames())
            RunSchtasks(["/Delete", "/TN", name, "/F"]);
    }

    /// <summary>
    /// Replaces both tasks. With loggedOnOnly the tasks run only while the user is logged on and no
    /// password is stored; otherwise the Windows password is required to run headless.
    /// </summary>
    public static void Install(string exePath, string workDir, string user, string? password, bool loggedOnOnly, FileAgentLogger? log)
    {
        if (!File.Exists(exePath))
            throw new FileNotFoundException("LanveDex.Service.exe nao encontrado", exePath);

        var schedule = AgentScheduleSettings.FromTenant(IniConfigLoader.Load(workDir));
        // schtasks takes HOURLY modifiers 1 to 23 only, so 24 hours is a daily trigger.
        string[] every = schedule.HeartbeatHours == 24 ? ["/SC", "DAILY"] : ["/SC", "HOURLY", "/MO", schedule.HeartbeatHours.ToString()];
        CreateTask(HeartbeatTaskName, exePath, "heartbeat", every, user, password, loggedOnOnly);
        CreateTask(SyncTaskName, exePath, "sync", ["/SC", "DAILY", "/ST", schedule.SyncTime.ToString(@"hh\:mm")], user, password, loggedOnOnly);
        log?.Info($"Task Scheduler: {HeartbeatTaskName} e {SyncTaskName} instaladas ({schedule.DescribeForUi()}).");
    }

    private static void CreateTask(string name, string exePath, string mode, string[] when, string user, string? password, bool loggedOnOnly)
    {
        List<string> args = ["/Create", "/F", "/TN", name, "/TR", $"\"{exePath}\" {mode}", .. when, "/RU", user];
        if (loggedOnOnly)
            args.Add("/IT");
        else
            args.AddRange(["/RP", password ?? ""]);

        var (code, stdout, stderr) = RunSchtasks(args);
        if (code != 0)
            throw new InvalidOperationException($"schtasks {name}: " + (string.IsNullOrWhiteSpace(stderr) ? stdout.Trim() : stderr.Trim()));
    }

    private static (int Code, string Stdout, string Stderr) RunSchtasks(IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo("schtasks.exe")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("schtasks.exe failed to start");
        var stderrTask = proc.StandardError.ReadToEndAsync();
        var stdout = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();
        return (proc.ExitCode, stdout, stderrTask.Result);
    }
}
