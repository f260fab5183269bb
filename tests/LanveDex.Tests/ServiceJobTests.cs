/*
 * Runs LanveDex.Service's heartbeat, sync and diag modes, and the service with no mode, as
 * separate processes against a TestSite. Each test checks what reaches the NAS, what the dashboard
 * receives and what files are left in the tenant folder. With the dashboard unreachable or the API
 * key refused, the backup still goes ahead, and the sync report waits on disk for a later
 * heartbeat. Service mode is checked as a long-running process: it is polled until the expected
 * effect shows, then killed.
 */
using System.Diagnostics;
using System.Text.Json;
using LanveDex.Core;
using LanveDex.Core.Config;
using LanveDex.Tests.Support;

namespace LanveDex.Tests;

/// <summary>LanveDex.Service's modes run as processes against the NAS, rclone and the dashboard.</summary>
public class ServiceJobTests
{
    [Fact]
    public async Task Heartbeat_syncs_pending_files_and_reports_health_with_plan_and_images()
    {
        using var site = await TestSite.StartAsync();
        site.WriteLocal("docs/report.xlsx");
        site.WriteLocal("images/server.pbd", 8192);

        // One heartbeat both copies pending files to the NAS and reports health. The two local
        // files show as a planned transfer of 2, and the .pbd file shows as the last image of an
        // image job.
        var (code, output) = await site.RunServiceAsync("heartbeat");

        Assert.True(code == 0, output);
        Assert.True(File.Exists(site.NasPath("docs/report.xlsx")));
        Assert.True(File.Exists(site.NasPath("images/server.pbd")));
        var health = Assert.Single(site.Received("heartbeats")).GetProperty("health");
        Assert.True(health.GetProperty("nas_reachable").GetBoolean());
        Assert.True(health.GetProperty("cloud_reachable").GetBoolean());
        Assert.Equal(2, health.GetProperty("sync_plan").GetProperty("transfer").GetInt32());
        Assert.Contains(health.GetProperty("easeus_jobs").EnumerateArray(), j => j.GetProperty("last_image").GetString() == "server.pbd");
    }

    [Fact]
    public async Task Sync_reports_transfers_and_state_then_plans_nothing_on_a_second_run()
    {
        using var site = await TestSite.StartAsync();
        site.WriteLocal("a.bak");
        site.WriteLocal("sub/b.bak", 1023);

        Assert.Equal(0, (await site.RunServiceAsync("sync")).Code);
        // The second run follows a complete first one, so it transfers nothing. Each run posts one
        // report, and no sync_*.log is left in the rclone logs folder.
        Assert.Equal(0, (await site.RunServiceAsync("sync")).Code);

        var reports = site.Received("sync_reports");
        Assert.Equal(2, reports.Count);
        Assert.Equal("Success", reports[0].GetProperty("status").GetString());
        Assert.Equal(2, reports[0].GetProperty("sync_summary").GetProperty("transferred").GetInt32());
        Assert.Equal(0, reports[1].GetProperty("sync_summary").GetProperty("transferred").GetInt32());
        using var state = JsonDocument.Parse(File.ReadAllText(FenvanorPaths.LocalSyncState(site.TenantDir)));
        Assert.Equal("Success", state.RootElement.GetProperty("status").GetString());
        Assert.True(File.Exists(site.NasPath("sub/b.bak")));
        Assert.Empty(Directory.GetFiles(FenvanorPaths.RcloneLogsDir(site.TenantDir), "sync_*.log"));
    }

    [Fact]
    public async Task Heartbeat_whose_dry_run_fails_is_not_in_sync_and_its_sync_reports_the_failure()
    {
        using var site = await TestSite.StartAsync();
        site.WriteLocal("a.bak");
        // The pair's remote folder is a file on the NAS, so every rclone run on it fails.
        TestSite.WriteFile(site.NasRoot, "Backups");

        // The remote folder is a file, so the dry run fails. Health shows the plan as not in sync
        // while the NAS stays reachable, and the sync still posts one report whose status is not
        // Success.
        var (code, output) = await site.RunServiceAsync("heartbeat");

        Assert.True(code == 0, output);
        var health = Assert.Single(site.Received("heartbeats")).GetProperty("health");
        Assert.True(health.GetProperty("nas_reachable").GetBoolean());
        Assert.False(health.GetProperty("sync_plan").GetProperty("in_sync").GetBoolean());
        Assert.NotEqual("Success", Assert.Single(site.Received("sync_reports")).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Without_the_dashboard_sync_backs_up_and_keeps_the_report_which_the_next_heartbeat_sends()
    {
        using var site = await TestSite.StartAsync();
        site.WriteLocal("offline.bak");
        var down = TestSite.UnreachableApiBase();

        // Against an unreachable dashboard, sync still copies the file, writes its state and keeps
        // its report in PendingSyncReport. diag shows the failed dashboard row yet exits 0.
        var (syncCode, syncOutput) = await site.RunServiceAsync("sync", down);
        var (diagCode, diagOutput) = await site.RunServiceAsync("diag", down);

        Assert.True(syncCode == 0, syncOutput);
        Assert.True(File.Exists(site.NasPath("offline.bak")));
        Assert.True(File.Exists(FenvanorPaths.LocalSyncState(site.TenantDir)));
        var pending = FenvanorPaths.PendingSyncReport(site.TenantDir);
        Assert.True(File.Exists(pending));
        Assert.Equal(0, diagCode);
        Assert.Contains("[FAIL] Mission Control: Unreachable", diagOutput);

        // A heartbeat that can't reach the dashboard leaves the pending report in place. The next
        // one, against the live dashboard, sends the report and deletes the file.
        var (downCode, downOutput) = await site.RunServiceAsync("heartbeat", down);
        Assert.True(downCode == 0, downOutput);
        Assert.True(File.Exists(pending));
        Assert.Contains("Heartbeat nao enviado", site.ReadLog());

        Assert.Equal(0, (await site.RunServiceAsync("heartbeat")).Code);
        Assert.False(File.Exists(pending));
        var report = Assert.Single(site.Received("sync_reports"));
        // The report carries the health seen at sync time, when the dashboard was unreachable.
        Assert.False(report.GetProperty("health").GetProperty("cloud_reachable").GetBoolean());
    }

    [Fact]
    public async Task A_refused_API_key_still_backs_up_keeps_the_report_and_diag_prints_every_row()
    {
        using var site = await TestSite.StartAsync();
        site.WriteLocal("refused.bak");
        var ini = Path.Combine(site.TenantDir, "File.ini");
        // Every File.ini line is kept except API_Key, which is replaced by a key the dashboard
        // refuses.
        File.WriteAllLines(ini, File.ReadAllLines(ini).Select(l => l.StartsWith("API_Key=") ? "API_Key=chave-errada" : l));

        var (syncCode, syncOutput) = await site.RunServiceAsync("sync");
        var (diagCode, diagOutput) = await site.RunServiceAsync("diag");
        var (hbCode, hbOutput) = await site.RunServiceAsync("heartbeat");

        Assert.True(syncCode == 0, syncOutput);
        Assert.True(File.Exists(site.NasPath("refused.bak")));
        Assert.True(File.Exists(FenvanorPaths.PendingSyncReport(site.TenantDir)));
        Assert.True(diagCode == 0, diagOutput);
        Assert.Contains("[OK] NAS FTP (rclone): NAS OK", diagOutput);
        // The refused key shows in diag as the same Unreachable row as a dashboard that is down,
        // and the remaining rows still print through "Done.".
        Assert.Contains("[FAIL] Mission Control: Unreachable", diagOutput);
        Assert.Contains("Done.", diagOutput);
        Assert.True(hbCode == 0, hbOutput);
    }

    [Fact]
    public async Task Diag_writes_its_report_with_NAS_and_dashboard_rows()
    {
        using var site = await TestSite.StartAsync();

        var (code, output) = await site.RunServiceAsync("diag");

        Assert.True(code == 0, output);
        // diag's rows are read back from Logs/LanveDex-diag-console.txt under the tenant folder.
        var report = File.ReadAllText(Path.Combine(site.TenantDir, "Logs", "LanveDex-diag-console.txt"));
        Assert.Contains("[OK] NAS FTP (rclone): NAS OK", report);
        Assert.Contains("[OK] Mission Control: OK", report);
        Assert.Contains("Done.", report);
    }

    [Fact]
    public async Task Service_mode_sends_a_heartbeat_after_start_and_the_daily_sync_once_SyncAt_has_passed()
    {
        using var site = await TestSite.StartAsync();
        // A one-hour heartbeat and a SyncAt of 00:00 make the day's sync due as soon as the
        // service starts, at any time of day. The marker then holds today's date.
        IniConfigStore.SaveSchedule(site.TenantDir, 1, "00:00");
        var marker = FenvanorPaths.LastDailySyncMarker(site.TenantDir);
        using var proc = StartService(site, site.ApiBase);
        try
        {
            await WhileRunningAsync(proc, () => site.Received("heartbeats").Count > 0, TimeSpan.FromMinutes(2), "no heartbeat from the service");
            // The first one-minute tick runs the day's sync, SyncAt being past.
            await WhileRunningAsync(proc, () => File.Exists(marker), TimeSpan.FromMinutes(3), "no daily sync from the service");
        }
        finally
        {
            proc.Kill(entireProcessTree: true);
        }

        Assert.Equal(TestSite.Tenant, site.Received("heartbeats")[0].GetProperty("server").GetString());
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), File.ReadAllText(marker));
    }

    [Fact]
    public async Task Service_mode_without_the_dashboard_keeps_running_after_its_first_heartbeat()
    {
        using var site = await TestSite.StartAsync();
        using var proc = StartService(site, TestSite.UnreachableApiBase());
        try
        {
            await WhileRunningAsync(proc, () => site.ReadLog().Contains("Heartbeat nao enviado"), TimeSpan.FromMinutes(2), "no heartbeat attempt from the service");
            // The update check that follows fails as quietly; the loop then waits for its tick.
            await Task.Delay(TimeSpan.FromSeconds(5));
            // Five seconds after the failed heartbeat the process must still be running; the log
            // is shown if it has exited.
            Assert.False(proc.HasExited, site.ReadLog());
        }
        finally
        {
            proc.Kill(entireProcessTree: true);
        }
    }

    /// <summary>The service with no mode argument, its output drained.</summary>
    private static Process StartService(TestSite site, string apiBase)
    {
        var proc = Process.Start(site.ServiceStartInfo(null, apiBase))!;
        // Both pipes are read in the background, so the service never stalls on a full output
        // buffer while the test polls.
        _ = proc.StandardOutput.ReadToEndAsync();
        _ = proc.StandardError.ReadToEndAsync();
        return proc;
    }

    /// <summary>Waits for done while the service runs; fails if it exits or the time runs out.</summary>
    private static async Task WhileRunningAsync(Process proc, Func<bool> done, TimeSpan timeout, string message)
    {
        // done is checked every 250 ms. The assertion fails with message as soon as the deadline
        // passes or the service exits, whichever comes first.
        for (var deadline = DateTime.UtcNow + timeout; !done(); await Task.Delay(250))
            Assert.True(DateTime.UtcNow < deadline && !proc.HasExited, message);
    }
}
