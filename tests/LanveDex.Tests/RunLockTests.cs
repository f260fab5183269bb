/*
 * Checks that RunLock admits one holder per tenant folder, both within a process and against the
 * service process. A sync turned away by the lock must keep the one-time force flag for the next
 * run.
 */
using LanveDex.Core.Config;
using LanveDex.Core.State;
using LanveDex.Tests.Support;

namespace LanveDex.Tests;

public class RunLockTests
{
    [Fact]
    public void A_second_taker_is_refused_until_the_first_releases()
    {
        var dir = Directory.CreateTempSubdirectory("lanvedex-lock-").FullName;
        try
        {
            var first = RunLock.TryAcquire(dir, "sync");
            Assert.NotNull(first);
            Assert.Null(RunLock.TryAcquire(dir, "sync"));
            // IsAnotherRunActive opens and closes the lock file itself, so asking does not take
            // the lock.
            Assert.True(RunLock.IsAnotherRunActive(dir));

            first.Dispose();

            Assert.False(RunLock.IsAnotherRunActive(dir));
            using var second = RunLock.TryAcquire(dir, "sync");
            Assert.NotNull(second);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task A_sync_in_another_process_is_skipped_while_the_lock_is_held_and_leaves_the_force_flag()
    {
        using var site = await TestSite.StartAsync();
        site.WriteLocal("a.bak");

        var ini = Path.Combine(site.TenantDir, "File.ini");
        IniConfigStore.SetSyncForceOnce(site.TenantDir, true);

        // While this process holds the lock as the tray, the service's sync exits with 2, sends no
        // report and leaves SyncForceOnce=1. Once the lock is released, the next sync runs and
        // clears the flag.
        using (RunLock.TryAcquire(site.TenantDir, "tray"))
            Assert.Equal(2, (await site.RunServiceAsync("sync")).Code);

        Assert.Empty(site.Received("sync_reports"));
        Assert.Contains("SyncForceOnce=1", File.ReadAllText(ini));
        Assert.Equal(0, (await site.RunServiceAsync("sync")).Code);
        Assert.True(File.Exists(site.NasPath("a.bak")));
        Assert.Contains("SyncForceOnce=0", File.ReadAllText(ini));
    }
}
