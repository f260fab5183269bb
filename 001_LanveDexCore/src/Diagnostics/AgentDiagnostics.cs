/*
 * Builds status rows about the agent's setup: environment, files, FTP credentials, NAS
 * reachability, Mission Control, folder pairs and scheduling. AgentDiagRunner loads the tenant
 * config, makes sure rclone is installed and calls RunFullAsync. It then prints each row, tries a
 * password migration for the Windows service and saves everything as a text report.
 */
using LanveDex.Core.Api;
using LanveDex.Core.Config;
using LanveDex.Core.Connectivity;
using LanveDex.Core.Pairs;
using LanveDex.Core.Rclone;
using LanveDex.Core.Scheduling;
using LanveDex.Core.Security;

namespace LanveDex.Core.Diagnostics;

/// <summary>
/// Status is "OK", "FAIL", "WARN" or "INFO". Test names the check, and Detail holds the value found
/// or the reason for failure.
/// </summary>
public sealed record DiagnosticRow(string Status, string Test, string Detail);

public static class AgentDiagnostics
{
    /// <summary>
    /// Rows come back in a fixed order and every check adds one row, with two exceptions. The FTP
    /// test is left out when the password can't be read, and the schedule conflict row appears only
    /// when a banner exists.
    /// </summary>
    public static async Task<List<DiagnosticRow>> RunFullAsync(TenantConfig config, RcloneRunner rclone, CancellationToken ct = default)
    {
        var rows = new List<DiagnosticRow>();
        rows.Add(new DiagnosticRow("OK", "Fenvanor Agent version", AgentVersion.Current));
        rows.Add(new DiagnosticRow("OK", "User", $"{Environment.UserDomainName}\\{Environment.UserName}"));
        rows.Add(new DiagnosticRow("OK", "Computer", Environment.MachineName));

        rows.Add(new DiagnosticRow(Directory.Exists(config.TenantDir) ? "OK" : "FAIL", "BaseDir", config.TenantDir));
        rows.Add(new DiagnosticRow(File.Exists(Path.Combine(config.TenantDir, "File.ini")) ? "OK" : "FAIL",
            "File.ini", Path.Combine(config.TenantDir, "File.ini")));
        rows.Add(new DiagnosticRow(RcloneInstaller.IsReady(config.TenantDir) ? "OK" : "WARN",
            "rclone.exe", FenvanorPaths.RcloneExe(config.TenantDir)));

        var (plain, passOk, err) = FtpPassword.TryGetPlain(config);
        var passHow = passOk ? DescribePasswordStorage(config.PasswordProtected) : (err ?? "?");
        rows.Add(new DiagnosticRow(passOk ? "OK" : "FAIL", "FTP password", passHow));

        rows.Add(new DiagnosticRow(string.IsNullOrWhiteSpace(config.Username) ? "FAIL" : "OK", "FTP username",
            string.IsNullOrWhiteSpace(config.Username) ? "Username em falta em File.ini" : config.Username));

        // A missing NAS IP is passed as "", so the probe returns its own missing-NAS_IP detail
        // instead of throwing.
        var (tcpOk, tcpDetail) = await NasProbe.TryTcpAsync(config.NasIp ?? "", config.FtpPort, 8000, ct);
        rows.Add(new DiagnosticRow(tcpOk ? "OK" : "FAIL", "NAS TCP", tcpDetail));

        if (passOk)
        {
            // TestAsync runs the TCP probe again itself, so an unreachable NAS shows up in both
            // rows.
            var (fOk, fDetail) = await NasConnectivity.TestAsync(config, rclone, ct);
            rows.Add(new DiagnosticRow(fOk ? "OK" : "FAIL", "NAS FTP (rclone)", fDetail));
        }

        if (!string.IsNullOrWhiteSpace(config.ApiKey))
        {
            using var mc = new MissionControlClient(MissionControlClient.ResolveApiBase(), config.ApiKey);
            // The && skips VerifyAsync when the ping fails, and a failure of either call gives the
            // same "Unreachable" row.
            var ping = await mc.PingAsync(ct) && await mc.VerifyAsync(ct);
            rows.Add(new DiagnosticRow(ping ? "OK" : "FAIL", "Mission Control", ping ? "OK" : "Unreachable"));
        }
        else
            rows.Add(new DiagnosticRow("FAIL", "Mission Control", "API key em falta"));

        foreach (var pair in config.Pairs.Where(x => x.Enabled))
        {
            var (ok, detail) = PairPathValidator.Validate(pair.Local, pair.Remote);
            rows.Add(new DiagnosticRow(ok ? "OK" : "FAIL", "Pair path", $"{pair.Local} -> {pair.Remote} ({detail})"));
        }

        rows.Add(new DiagnosticRow("INFO", "Task Scheduler", TaskScheduleInstaller.DescribeTaskSchedulerOnly()));
        rows.Add(new DiagnosticRow("INFO", "Agenda File.ini", AgentScheduleSettings.FromTenant(config).DescribeForUi()));
        rows.Add(new DiagnosticRow("INFO", "Service", WindowsServiceStatus.Describe()));
        var conflict = ScheduleConflictDetector.GetAutomationBanner();
        if (conflict is not null)
            rows.Add(new DiagnosticRow("WARN", "Conflito agenda", conflict));

        return rows;
    }

    /// <summary>
    /// The prefix test runs before the Base64 test because a hex string of that form can also
    /// decode as Base64, and it would then be labelled .NET DPAPI.
    /// </summary>
    private static string DescribePasswordStorage(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "?";
        var t = raw.Trim();
        if (t.StartsWith("01000000", StringComparison.OrdinalIgnoreCase))
            return "OK (FenvanorSync SecureString)";
        if (LooksLikeDpapiBase64(t))
            return "OK (.NET DPAPI)";
        return "OK (plain text in File.ini)";
    }

    /// <summary>
    /// Any text that decodes as Base64 to at least 16 bytes counts as DPAPI here. Invalid Base64
    /// throws and yields false.
    /// </summary>
    private static bool LooksLikeDpapiBase64(string raw)
    {
        try
        {
            var b = Convert.FromBase64String(raw);
            return b.Length >= 16;
        }
        catch
        {
            return false;
        }
    }
}

public static class AgentDiagRunner
{
    /// <summary>
    /// Returns 1 if any step throws, otherwise 0. A report is written in both cases and holds every
    /// line printed up to that point.
    /// </summary>
    public static async Task<int> RunAsync(string tenantDir, CancellationToken ct = default)
    {
        var lines = new List<string>();
        // Each line goes both to the console and to the report buffer, so the saved file matches
        // what was shown.
        void Line(string s)
        {
            lines.Add(s);
            Console.WriteLine(s);
        }

        try
        {
            Line($"Fenvanor Agent diagnostic v{AgentVersion.Current}");
            Line($"Machine: {Environment.MachineName}");
            Line($"User: {Environment.UserDomainName}\\{Environment.UserName}");
            Line($"TenantDir: {tenantDir}");
            Line($"OS: {Environment.OSVersion.VersionString}");
            Line("");

            var config = IniConfigLoader.Load(tenantDir);
            var log = new Logging.FileAgentLogger(tenantDir);
            await RcloneInstaller.EnsureAsync(tenantDir, log, ct);
            var rclone = new RcloneRunner(tenantDir, log);

            var rows = await AgentDiagnostics.RunFullAsync(config, rclone, ct);
            foreach (var r in rows)
                Line($"[{r.Status}] {r.Test}: {r.Detail}");

            // This runs after the checks, so the rows above describe the password as it was stored
            // before any migration.
            if (FtpCredentialRepair.TryMigrateForService(tenantDir, null))
                Line("[OK] Password FTP migrada para o servico Windows (DPAPI LocalMachine).");
        }
        catch (Exception e)
        {
            Line($"FATAL: {e}");
            WriteReport(tenantDir, lines);
            return 1;
        }

        Line("");
        Line("Done.");
        WriteReport(tenantDir, lines);
        return 0;
    }

    private static void WriteReport(string tenantDir, List<string> lines)
    {
        try
        {
            var logs = FenvanorPaths.LogsDir(tenantDir);
            Directory.CreateDirectory(logs);
            var path = Path.Combine(logs, "LanveDex-diag-console.txt");
            // UTF8Encoding(false) writes no byte order mark. The file is overwritten on every run,
            // and write errors are swallowed so they never change the exit code.
            File.WriteAllLines(path, lines, new System.Text.UTF8Encoding(false));
            Console.WriteLine($"Report: {path}");
        }
        catch
        {
            // ignore
        }
    }
}
