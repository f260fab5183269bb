/*
 * Tests the tenant files written by SiteBootstrap, IniConfigStore and OffsiteConfigStore against
 * what IniConfigLoader and OffsiteConfigStore.Load read back. Each test works in a Bats folder
 * inside a fresh temporary directory, which Dispose deletes along with its parent. The tests build
 * the tenant with SiteBootstrap.CreateOrUpdate, except the offsite test, which creates the folder
 * itself. The assertions pin path forms, a protected rather than plain stored password, the
 * clamping and normalising of schedule values, and keys kept across a reinstall.
 */
using LanveDex.Core.Config;
using LanveDex.Core.Security;

namespace LanveDex.Tests;

/// <summary>The tenant files as the Setup wizard and the tray's tabs write and read them.</summary>
public class TenantFileTests : IDisposable
{
    /// <summary>
    /// The Bats folder is not created here; Dispose removes its temporary parent, so nothing is
    /// left between tests.
    /// </summary>
    private readonly string _dir = Path.Combine(Directory.CreateTempSubdirectory("lanvedex-tenant-").FullName, "Bats");

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_dir)!, recursive: true);

    private string FileIni => Path.Combine(_dir, "File.ini");

    /// <summary>
    /// Fixed except for NAS address, heartbeat hours and plain FTP password, which the tests vary
    /// to see what a rewrite changes.
    /// </summary>
    private SiteBootstrapOptions Options(string nas, int hours, string password) => new()
    {
        TenantDir = _dir,
        EmpName = "acme",
        NasIp = nas,
        Username = "backups",
        FtpPasswordPlain = password,
        ApiKey = "key-1",
        FtpPort = 2121,
        LocalPath = "/srv/data",
        RemotePath = "/Backups/acme/",
        HeartbeatHours = hours,
        SyncAt = "22:30",
    };

    [Fact]
    public void Setup_install_writes_a_tenant_that_loads_back_and_a_reinstall_keeps_other_keys()
    {
        SiteBootstrap.CreateOrUpdate(Options("10.0.0.5", 2, "nas-pass"));

        var cfg = IniConfigLoader.Load(_dir);
        Assert.Equal(("acme", "10.0.0.5", "backups", 2121, "key-1"), (cfg.EmpName, cfg.NasIp, cfg.Username, cfg.FtpPort, cfg.ApiKey));
        var pair = Assert.Single(cfg.Pairs);
        // The local path loads back with a trailing backslash added, while the remote path stays
        // as given.
        Assert.Equal((true, "/srv/data\\", "/Backups/acme/"), (pair.Enabled, pair.Local, pair.Remote));
        Assert.Equal("Heartbeat cada 2h, sync diario as 22:30", AgentScheduleSettings.FromTenant(cfg).DescribeForUi());
        Assert.Equal("nas-pass", FtpPassword.GetPlain(cfg));
        // Only the protected form is stored; the plain password appears nowhere in File.ini.
        Assert.DoesNotContain("nas-pass", File.ReadAllText(FileIni));

        // A key added by hand must survive a reinstall: SyncMaxDeletes=50 still loads after
        // CreateOrUpdate rewrites File.ini with new values.
        File.AppendAllLines(FileIni, ["SyncMaxDeletes=50"]);
        SiteBootstrap.CreateOrUpdate(Options("10.0.0.6", 4, "new-pass"));

        cfg = IniConfigLoader.Load(_dir);
        Assert.Equal(("10.0.0.6", 4, "new-pass", 50), (cfg.NasIp, cfg.HeartbeatHours, FtpPassword.GetPlain(cfg), cfg.Protection.MaxDeletes));
    }

    [Fact]
    public void Ligacao_save_stores_a_new_password_and_keeps_the_stored_one_when_empty()
    {
        SiteBootstrap.CreateOrUpdate(Options("10.0.0.5", 1, "old-pass"));

        IniConfigStore.SaveConnection(_dir, "acme", "nas.local", "backups", "new-pass", "", 2200);
        var stored = IniConfigLoader.Load(_dir).PasswordProtected;
        // Null as the password keeps the protected value from the previous save unchanged, as the
        // next assertion compares, while user, port and API key change.
        IniConfigStore.SaveConnection(_dir, "acme", "nas.local", "ops", null, "key-2", 2200);

        var cfg = IniConfigLoader.Load(_dir);
        Assert.Equal(stored, cfg.PasswordProtected);
        Assert.Equal("new-pass", FtpPassword.GetPlain(cfg));
        Assert.Equal(("nas.local", "ops", 2200, "key-2"), (cfg.NasIp, cfg.Username, cfg.FtpPort, cfg.ApiKey));
    }

    [Fact]
    public void Automatico_save_clamps_hours_and_normalises_SyncAt()
    {
        SiteBootstrap.CreateOrUpdate(Options("10.0.0.5", 1, "p"));

        // 48 hours is clamped to 24, and 7:5 is padded to 07:05.
        IniConfigStore.SaveSchedule(_dir, 48, "7:5");
        Assert.Contains("HeartbeatHours=24", File.ReadAllLines(FileIni));
        Assert.Contains("SyncAt=07:05", File.ReadAllLines(FileIni));

        // A SyncAt it cannot parse throws FormatException and leaves the earlier value in the
        // file.
        Assert.Throws<FormatException>(() => IniConfigStore.SaveSchedule(_dir, 1, "14h30"));
        Assert.Contains("SyncAt=07:05", File.ReadAllLines(FileIni));

        // A File.ini value the service loads falls back to 23:59 instead.
        File.WriteAllLines(FileIni, File.ReadAllLines(FileIni).Select(l => l.StartsWith("SyncAt=") ? "SyncAt=25:00" : l));
        // HeartbeatHours stays 24 from the earlier save; only the out-of-range SyncAt falls back.
        var schedule = AgentScheduleSettings.FromTenant(IniConfigLoader.Load(_dir));
        Assert.Equal((24, "23:59"), (schedule.HeartbeatHours, schedule.SyncAtDisplay));
    }

    [Fact]
    public void Pastas_save_writes_folders_ini_that_loads_back_and_mirrors_the_first_pair()
    {
        SiteBootstrap.CreateOrUpdate(Options("10.0.0.5", 1, "p"));

        IniConfigStore.SaveFolderPairs(_dir,
        [
            new FolderPair { Enabled = true, Local = "/srv/a", Remote = "/Backups/a/" },
            new FolderPair { Enabled = false, Local = "/srv/b\\", Remote = "/Backups/b/" },
        ]);

        var pairs = IniConfigLoader.Load(_dir).Pairs.Select(p => (p.Enabled, p.Local, p.Remote));
        // Each local path loads with one trailing backslash: /srv/a gains it, and /srv/b\ keeps
        // its own without a second.
        Assert.Equal([(true, "/srv/a\\", "/Backups/a/"), (false, "/srv/b\\", "/Backups/b/")], pairs);
        // The first pair is also mirrored into File.ini as Origem.
        Assert.Contains("Origem=/srv/a\\", File.ReadAllLines(FileIni));

        // Remote and Enabled keys go with the Local key of their number, whichever are missing.
        File.WriteAllLines(Path.Combine(_dir, "folders.ini"), ["Local1=/srv/a", "Remote1=/A/", "Local2=/srv/b", "Remote2=/B/", "Enabled2=0"]);
        // Pair 1 has no Enabled key and loads enabled; Enabled2=0 disables only pair 2.
        pairs = IniConfigLoader.Load(_dir).Pairs.Select(p => (p.Enabled, p.Local, p.Remote));
        Assert.Equal([(true, "/srv/a\\", "/A/"), (false, "/srv/b\\", "/B/")], pairs);
    }

    [Fact]
    public void Offsite_save_protects_the_password_and_a_save_without_one_keeps_it()
    {
        Directory.CreateDirectory(_dir);
        // Given as RSYNC here; the assertion below expects it read back lower-cased as rsync.
        var settings = new OffsiteSettings { OnsiteRoot = "Daily", Path = "RSyncDaily", Host = "offsite.example", User = "u", Port = 873, Protocol = "RSYNC" };

        OffsiteConfigStore.Save(_dir, settings, "off-pass");
        var saved = OffsiteConfigStore.Load(_dir);
        // Passes the already protected password through PasswordProtected with null as the plain
        // one, and changes only the user.
        OffsiteConfigStore.Save(_dir, new OffsiteSettings { OnsiteRoot = "Daily", Path = "RSyncDaily", Host = "offsite.example", User = "u2", PasswordProtected = saved.PasswordProtected }, null);

        var reloaded = OffsiteConfigStore.Load(_dir);
        // The stored value differs from the plain password, yet it still reloads as off-pass after
        // the second save.
        Assert.NotEqual("off-pass", saved.PasswordProtected);
        Assert.Equal(("off-pass", "rsync", "u2"), (reloaded.PlainPassword, saved.Protocol, reloaded.User));
    }
}
