/*
 * Runs the tray's and Setup's jobs against a live TestSite, with Python FTP and dashboard servers,
 * a real rclone and, in one test, the built service. Most tests start their own site, build Core
 * objects from its tenant config, run one job and then check the NAS folder, the run summary, the
 * live state or what the dashboard recorded. Two tests need no site: one feeds a stats line to the
 * progress parser, and one checks the scheduling queries away from Windows. Because TestSite sets
 * FENVANOR_API_BASE for the whole process, calls that resolve the API base on their own reach that
 * site's dashboard.
 */
using System.Text.Json;
using LanveDex.Core.Api;
using LanveDex.Core.Config;
using LanveDex.Core.Connectivity;
using LanveDex.Core.Engine;
using LanveDex.Core.Offsite;
using LanveDex.Core.Pairs;
using LanveDex.Core.Scheduling;
using LanveDex.Core.Security;
using LanveDex.Core.Sync;
using LanveDex.Tests.Support;

namespace LanveDex.Tests;

/// <summary>The tray's and Setup's jobs through the Core calls their windows make.</summary>
public class TrayJobTests
{
    [Fact]
    public async Task Pastas_dry_run_browse_and_create_a_remote_folder()
    {
        using var site = await TestSite.StartAsync();
        // One file at the top and one in a subfolder, so the dry run must count both as 2
        // transfers.
        site.WriteLocal("a.bak");
        site.WriteLocal("sub/b.bak");
        var cfg = site.Config();
        var rclone = site.Rclone();

        var dryRun = await PairDryRunTest.RunAsync(cfg, cfg.Pairs[0], rclone);
        // Created before the listing, so /Backups/ lists exactly this one folder, with its space
        // kept.
        await FtpRemoteBrowser.CreateDirectoryAsync(cfg, rclone, RemotePathHelper.JoinRemote("/Backups/", "Copias Diarias"));
        var dirs = await FtpRemoteBrowser.ListDirectoriesAsync(cfg, rclone, "/Backups/");

        Assert.True(dryRun.Ok, dryRun.Errors);
        Assert.Equal(2, dryRun.Transfer);
        Assert.Equal(["Copias Diarias"], dirs);
        Assert.True(Directory.Exists(site.NasPath("Copias Diarias")));
    }

    [Fact]
    public async Task Testar_NAS_answers_a_missing_address_and_a_wrong_password_with_their_messages()
    {
        using var site = await TestSite.StartAsync();
        var cfg = site.Config();
        // Only the address is emptied, and the exact message checked below is expected back.
        var noAddress = new TenantConfig { TenantDir = cfg.TenantDir, NasIp = "", Username = cfg.Username, PasswordProtected = cfg.PasswordProtected };
        var wrongPass = new TenantConfig
        {
            TenantDir = cfg.TenantDir, NasIp = cfg.NasIp, FtpPort = cfg.FtpPort, Username = cfg.Username,
            PasswordProtected = FtpPassword.ProtectForAgentStorage("wrong-pass"), Pairs = cfg.Pairs,
        };

        Assert.Equal((false, "NAS_IP em falta em File.ini"), await NasConnectivity.TestAsync(noAddress, site.Rclone()));
        var (ok, detail) = await NasConnectivity.TestAsync(wrongPass, site.Rclone());
        Assert.False(ok);
        Assert.Contains("530", detail);
        // The same wrong password through a full sync run must fail with at least one counted
        // error.
        var failed = await new AgentRuntime(site.TenantDir).CreateSync(wrongPass).RunAsync();
        Assert.False(failed.Success);
        Assert.True((int)failed.Summary["errors"] >= 1);
    }

    [Fact]
    public async Task Sincronizar_shows_live_progress_and_the_forced_retry_passes_a_protection_block()
    {
        using var site = await TestSite.StartAsync();
        site.WriteLocal("a.bak");
        var runtime = new AgentRuntime(site.TenantDir);
        var phases = new List<string>();
        LiveSyncState? live = null;
        // Records every phase reported across all three runs and keeps the last state for
        // comparison with the run summaries.
        var sink = new CallbackSyncProgressSink(st => { phases.Add(st.Phase); live = st; });

        // The first run copies a.bak; once it is deleted locally the folder is empty, so the
        // second run is blocked and the third, forced with SyncRunOptions(true), deletes it from
        // the NAS.
        var first = await runtime.CreateSync(runtime.ReloadConfig(), sink).RunAsync();
        var firstCopied = live!.RecentFiles.Count(r => r.Status == "Transferred");
        File.Delete(Path.Combine(site.LocalDir, "a.bak"));
        var blocked = await runtime.CreateSync(runtime.ReloadConfig(), sink).RunAsync();
        var forced = await runtime.CreateSync(runtime.ReloadConfig(), sink).RunAsync(default, new SyncRunOptions(true));

        Assert.True(first.Success, first.Status);
        // Distinct keeps first occurrences in order, so the first four distinct phases over all
        // runs must be these.
        Assert.Equal(["starting", "compare", "transfer", "done"], phases.Distinct().Take(4));
        Assert.Equal(first.Summary["transferred"], firstCopied);
        // live holds the state from the last callback, which comes from the forced run.
        Assert.Equal(forced.Summary["deleted"], live.FilesDeleted);
        Assert.False(blocked.Success);
        Assert.Equal(true, blocked.Summary["sync_protection_blocked"]);
        Assert.True(forced.Success, forced.Status);
        Assert.Equal(1, forced.Summary["deleted"]);
        Assert.False(File.Exists(site.NasPath("a.bak")));
    }

    [Fact]
    public async Task Sincronizar_cancelled_ends_rclone_and_the_live_state()
    {
        using var site = await TestSite.StartAsync();
        // 4 << 20 is 4 MiB, which at --bwlimit 64k takes about 64 seconds, well past the
        // three-second cancel.
        site.WriteLocal("big.bak", 4 << 20);
        var rclone = site.Rclone();
        // The copy below targets FENVANOR_NAS:Backups, so the NAS remote is configured from the
        // tenant first.
        await rclone.ConfigureNasRemoteAsync(site.Config());
        var live = new LiveSyncState();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));

        // A slow copy, so that the cancel comes while rclone runs.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => rclone.RunLiveAsync(
            ["copy", site.LocalDir, "FENVANOR_NAS:Backups", "--bwlimit", "64k"], Path.Combine(site.Root, "live.log"), live, null, cts.Token));

        Assert.False(live.IsActive);
        // Looks for any process whose command line holds the local folder; an IOException from a
        // process that exits during the scan counts as no match.
        bool RcloneRuns() => Directory.GetDirectories("/proc").Any(d =>
        {
            try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains(site.LocalDir); } catch (IOException) { return false; }
        });
        // Polls for up to five seconds, since rclone can take a moment to exit after the cancel.
        for (var deadline = DateTime.UtcNow.AddSeconds(5); RcloneRuns() && DateTime.UtcNow < deadline;)
            await Task.Delay(100);
        Assert.False(RcloneRuns());
    }

    [Fact]
    public void Live_progress_reads_a_stats_block_whose_etas_are_still_unknown()
    {
        var live = new LiveSyncState();

        // eta is null both overall and per file, which must give a null EtaSeconds instead of an
        // error; 1024 of 4096 bytes is the 25 percent checked.
        RcloneLiveProgressParser.ApplyJsonLine(
            """{"level":"info","msg":"stats","stats":{"bytes":1024,"eta":null,"speed":0,"totalBytes":4096,"totalTransfers":1,"transfers":0,"transferring":[{"bytes":1024,"eta":null,"name":"a.bak","percentage":25,"size":4096,"speed":0}]}}""",
            live);

        Assert.Null(live.EtaSeconds);
        Assert.Equal(25, Assert.Single(live.ActiveTransfers).Percentage);
        Assert.Equal("a.bak", live.CurrentFile);
    }

    [Fact]
    public async Task Offsite_compare_with_the_saved_password_is_posted_to_the_dashboard()
    {
        using var site = await TestSite.StartAsync();
        site.WriteLocal("Daily/x.bak");
        // The service's sync puts Daily/x.bak on the NAS; it is then copied into a second FTP
        // server's Copy folder, so both sides hold the same file.
        Assert.Equal(0, (await site.RunServiceAsync("sync")).Code);
        var offsiteRoot = Path.Combine(site.Root, "offsite");
        Directory.CreateDirectory(Path.Combine(offsiteRoot, "Copy"));
        File.Copy(site.NasPath("Daily/x.bak"), Path.Combine(offsiteRoot, "Copy", "x.bak"));
        var port = site.StartNas(offsiteRoot, "offftp", "off-pass");
        OffsiteConfigStore.Save(site.TenantDir, new OffsiteSettings
        {
            OnsiteRoot = "Backups/Daily", Path = "Copy", Host = "127.0.0.1", User = "offftp", Port = port, Protocol = "ftp",
        }, "off-pass");

        // As the tray's compare button: stored settings and password, then the post.
        var offsite = OffsiteConfigStore.Load(site.TenantDir);
        // The protected offsite password is turned back into plain text through a TenantConfig
        // that carries only the tenant folder and that value.
        var pass = FtpPassword.TryGetPlain(new TenantConfig { TenantDir = site.TenantDir, PasswordProtected = offsite.PasswordProtected }).Plain;
        var body = new Dictionary<string, object?>
        {
            ["onsite_root"] = offsite.OnsiteRoot, ["path"] = offsite.Path, ["host"] = offsite.Host,
            ["user"] = offsite.User, ["password"] = pass, ["port"] = offsite.Port, ["protocol"] = offsite.Protocol,
        };
        var cfg = site.Config();
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(body));
        var report = await new OffsiteCompareEngine(cfg, new Core.Logging.FileAgentLogger(cfg.TenantDir), site.Rclone()).CompareAsync(doc.RootElement);
        // ResolveApiBase picks up FENVANOR_API_BASE, which the site set to its own dashboard.
        using var mc = new MissionControlClient(MissionControlClient.ResolveApiBase(), cfg.ApiKey!);
        await mc.PostInventoryUpdateAsync(cfg.EmpName!, report);

        // The one matching file gives status synced and matched 1, and the post is filed with the
        // tenant as server.
        var posted = Assert.Single(site.Received("inventory_updates"));
        Assert.Equal("synced", posted.GetProperty("status").GetString());
        Assert.Equal(1, posted.GetProperty("matched").GetInt32());
        Assert.Equal(TestSite.Tenant, posted.GetProperty("server").GetString());
    }

    [Fact]
    public async Task Update_offer_sees_a_newer_release_and_none_at_the_same_version()
    {
        using var site = await TestSite.StartAsync();
        // The release folder under the dashboard data is named after the resolved channel; version
        // 99.0.0 is written so the dashboard offers it as newer.
        var release = Path.Combine(site.McData, "releases", AgentUpdateChannels.Resolve());
        TestSite.WriteFile(release, "LanveDex.Service.exe", 3000);
        File.WriteAllText(Path.Combine(release, "version.txt"), "99.0.0");

        var offer = await AgentUpdateCoordinator.FetchPendingUpdateAsync();
        // Rewriting the version to the agent's own makes the same release no longer an offer.
        File.WriteAllText(Path.Combine(release, "version.txt"), Core.AgentVersion.Current);
        var none = await AgentUpdateCoordinator.FetchPendingUpdateAsync();

        Assert.NotNull(offer);
        Assert.Equal("99.0.0", offer.Version);
        Assert.Equal("LanveDex.Service.exe", Assert.Single(offer.Artifacts).Filename);
        Assert.Null(none);
    }

    [Fact]
    public void Scheduling_queries_answer_no_tasks_and_not_installed_without_the_Windows_hosts()
    {
        // Away from the Windows hosts, every task and service query finds nothing and answers
        // empty, false, null or its none message.
        Assert.Empty(TaskScheduleInstaller.ListFenvanorTaskNames());
        Assert.Equal("Sem tarefas Fenvanor", TaskScheduleInstaller.DescribeTaskSchedulerOnly());
        Assert.False(ScheduleConflictDetector.IsServiceInstalled());
        Assert.False(ScheduleConflictDetector.IsServiceRunning());
        Assert.False(ScheduleConflictDetector.ShouldShowTaskRemovalPanel());
        Assert.Null(ScheduleConflictDetector.GetAutomationBanner());
        Assert.Null(ScheduleConflictDetector.DuplicateScheduleWarning());
        Assert.Equal("Tarefas: nenhuma", ScheduleConflictDetector.TaskSchedulerStatusLine());
        Assert.Equal("Servico LanveDex: nao instalado", WindowsServiceStatus.Describe());
    }
}
