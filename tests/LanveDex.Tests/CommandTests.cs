/*
 * Runs LanveDex.Service as a process against a TestSite that plays the NAS, the offsite hosts and
 * the dashboard. Commands are queued before a heartbeat run, and their results are read back in
 * queue order from what the site received as "command_results". Sync protection is checked across
 * several runs: a sync, local deletes, a blocked sync, then force_sync through a heartbeat.
 * Provisioning calls the client directly.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LanveDex.Core.Api;
using LanveDex.Tests.Support;

namespace LanveDex.Tests;

/// <summary>Commands handed back by the dashboard in the heartbeat answer, each result posted.</summary>
public class CommandTests
{
    [Fact]
    public async Task Every_command_type_runs_and_posts_its_result()
    {
        using var site = await TestSite.StartAsync();
        site.WriteLocal("Daily/a.bak");
        site.WriteLocal("Daily/week1/b.bak");
        // A first sync puts both files on the NAS, so the offsite copies below can be taken from
        // the NAS paths.
        Assert.Equal(0, (await site.RunServiceAsync("sync")).Code);

        // The offsite copies: an rsync daemon and a second NAS reached as an rclone ftp remote.
        var offsite = Path.Combine(site.Root, "offsite");
        foreach (var rel in new[] { "a.bak", "week1/b.bak" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(offsite, "RSyncDaily", rel))!);
            File.Copy(site.NasPath("Daily/" + rel), Path.Combine(offsite, "RSyncDaily", rel));
        }
        // The rsync daemon serves RSyncDaily as a module, and the ftp server serves the offsite
        // root, where the compares use path RSyncDaily. Both therefore reach the same two files,
        // and each compare expects two matches.
        var rsyncPort = site.StartRsyncDaemon("RSyncDaily", Path.Combine(offsite, "RSyncDaily"), "offsite", "rsync-pass");
        File.Copy("/usr/bin/rsync", Path.Combine(site.TenantDir, "rsync.exe"));
        var ftpPort = site.StartNas(offsite, "offftp", "ftp-pass");

        var release = Path.Combine(site.McData, "releases", "beta");
        var trayExe = TestSite.WriteFile(release, "LanveDex.Tray.exe", 5000);
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(trayExe))).ToLowerInvariant();

        // The first update gives a SHA-256 of 64 zeros, which cannot match the tray file, so it
        // must fail. The second gives the hash computed above.
        site.Queue("update_agent", new { url = $"{site.ApiBase}/releases/beta/LanveDex.Tray.exe", sha256 = new string('0', 64), version = "9.0.0", filename = "LanveDex.Tray.exe" });
        site.Queue("update_agent", new { url = $"{site.ApiBase}/releases/beta/LanveDex.Tray.exe", sha256 = sha, version = "9.0.0", filename = "LanveDex.Tray.exe" });
        site.Queue("compare_offsite", new { onsite_root = "Backups/Daily", path = "RSyncDaily", host = "127.0.0.1", user = "offsite", password = "rsync-pass", port = rsyncPort, protocol = "rsync" });
        site.Queue("compare_offsite", new { onsite_root = "Backups/Daily", path = "RSyncDaily", host = "127.0.0.1", user = "offftp", password = "ftp-pass", port = ftpPort, protocol = "ftp" });
        // This compare gives its offsite listing inline, naming only a.bak. With two files onsite,
        // week1/b.bak is missing, hence "behind" with missing_count 1 below.
        site.Queue("compare_offsite", new { onsite_root = "Backups/Daily", path = "RSyncDaily", offsite_files = new Dictionary<string, long> { ["a.bak"] = 4096 } });
        site.Queue("rescan_inventory");
        site.Queue("force_sync");
        site.Queue("reboot_server");

        var (code, output) = await site.RunServiceAsync("heartbeat");

        Assert.True(code == 0, output);
        var results = site.Received("command_results");
        // Eight queued commands give eight results. The failed update is checked and removed
        // first, which shifts the indices below: 0 is the good update, 1 and 2 the rsync and ftp
        // compares, 3 the inline compare, 4 the rescan, 5 force_sync and 6 reboot_server.
        Assert.Equal(8, results.Count);
        Assert.False(results[0].GetProperty("ok").GetBoolean());
        Assert.Contains("SHA256 invalido", results[0].GetProperty("result").GetProperty("detail").GetString());
        results.RemoveAt(0);
        JsonElement Result(int i) => results[i].GetProperty("result");

        Assert.True(results[0].GetProperty("ok").GetBoolean(), Result(0).ToString());
        Assert.Equal(File.ReadAllBytes(trayExe), File.ReadAllBytes(Path.Combine(site.TenantDir, "LanveDex.Tray.exe")));
        foreach (var i in new[] { 1, 2 })
        {
            Assert.Equal("synced", Result(i).GetProperty("status").GetString());
            Assert.Equal(2, Result(i).GetProperty("matched").GetInt32());
        }
        Assert.Equal("behind", Result(3).GetProperty("status").GetString());
        Assert.Equal(1, Result(3).GetProperty("missing_count").GetInt32());
        Assert.Equal(4, site.Received("inventory_updates").Count);
        Assert.Equal(2, Result(4).GetProperty("files").GetInt32());
        Assert.True(results[5].GetProperty("ok").GetBoolean());
        // force_sync answers ok by leaving SyncForceOnce=1 in File.ini for the next sync to read.
        Assert.Contains("SyncForceOnce=1", File.ReadAllText(Path.Combine(site.TenantDir, "File.ini")));
        Assert.False(results[6].GetProperty("ok").GetBoolean());
        Assert.Contains("reboot_server", Result(6).GetProperty("detail").GetString());
    }

    [Fact]
    public async Task An_emptied_local_folder_is_blocked_until_force_sync_lets_the_deletes_through()
    {
        using var site = await TestSite.StartAsync();
        site.WriteLocal("a.bak");
        site.WriteLocal("b.bak");
        Assert.Equal(0, (await site.RunServiceAsync("sync")).Code);
        foreach (var f in Directory.GetFiles(site.LocalDir))
            File.Delete(f);

        // With no local files, the dry run plans two deletes, and SyncProtectionGuard blocks a
        // pair whose local folder is empty until it is forced. The run exits with 2, and the NAS
        // keeps a.bak.
        var (blockedCode, _) = await site.RunServiceAsync("sync");

        Assert.Equal(2, blockedCode);
        Assert.True(File.Exists(site.NasPath("a.bak")));
        Assert.True(site.Received("sync_reports")[^1].GetProperty("sync_summary").GetProperty("sync_protection_blocked").GetBoolean());

        // The heartbeat runs force_sync, which sets the one-time force flag, so the next sync is
        // forced and both deletes go through.
        site.Queue("force_sync");
        Assert.Equal(0, (await site.RunServiceAsync("heartbeat")).Code);
        Assert.Equal(0, (await site.RunServiceAsync("sync")).Code);

        Assert.False(File.Exists(site.NasPath("a.bak")));
        Assert.Equal(2, site.Received("sync_reports")[^1].GetProperty("sync_summary").GetProperty("deleted").GetInt32());
    }

    [Fact]
    public async Task Provisioning_issues_a_key_for_the_admin_password_and_refuses_a_wrong_one()
    {
        using var site = await TestSite.StartAsync();

        // Two provisionings with the admin password return the same key, the second marked as
        // reissued. A wrong password throws, and the issued key then verifies against the API.
        var first = await MissionControlClient.ProvisionAgentAsync("globex", TestSite.AdminPassword, site.TenantDir);
        var again = await MissionControlClient.ProvisionAgentAsync("globex", TestSite.AdminPassword, site.TenantDir);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => MissionControlClient.ProvisionAgentAsync("initech", "not-the-password", site.TenantDir));

        Assert.Equal("globex", first.TenantId);
        Assert.False(first.Reissued);
        Assert.True(again.Reissued);
        Assert.Equal(first.ApiKey, again.ApiKey);
        Assert.Contains("invalida", refused.Message);
        using var mc = new MissionControlClient(site.ApiBase, first.ApiKey);
        Assert.True(await mc.VerifyAsync());
    }
}
