/*
 * Builds a throwaway client site for integration tests: a temporary root with tenant, local, NAS
 * and dashboard-data folders, plus Python servers from the repo's stubs folder and, when asked, an
 * rsync daemon, each run as a child process on a loopback port. StartAsync is the only way in. It
 * writes the dashboard's admin settings before that server starts, points FENVANOR_API_BASE at it,
 * provisions an agent key, writes the tenant with SiteBootstrap and copies rclone into place.
 * Tests then use files under McData to queue commands and read what the dashboard received.
 * Dispose kills each process started through Start and deletes the root.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using LanveDex.Core;
using LanveDex.Core.Api;
using LanveDex.Core.Config;
using LanveDex.Core.Logging;
using LanveDex.Core.Rclone;

// The tests share FENVANOR_API_BASE and start servers and processes: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanveDex.Tests.Support;

/// <summary>
/// One client site on this machine: the NAS FTP and Mission Control stand-ins on free loopback
/// ports, and a tenant folder written by SiteBootstrap with a key provisioned from the dashboard.
/// </summary>
public sealed class TestSite : IDisposable
{
    /// <summary>
    /// Shared by the server command lines, the tenant files and the tests' assertions; Tenant also
    /// names the dashboard queue file.
    /// </summary>
    public const string Tenant = "acme";
    public const string FtpUser = "backups";
    public const string FtpPass = "nas-Pass-1";
    public const string AdminPassword = "mc-admin-pass";

    /// <summary>
    /// Resolved once per test run; if the solution file is not found, the type initializer throws
    /// and every test that touches TestSite fails.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();
    /// <summary>
    /// Holds only processes started through Start, which Dispose kills; the id and service
    /// processes are not tracked here.
    /// </summary>
    private readonly List<Process> _servers = [];

    public string Root { get; }
    public string TenantDir => Path.Combine(Root, "tenant");
    public string LocalDir => Path.Combine(Root, "local");
    public string NasRoot => Path.Combine(Root, "nas");
    public string McData => Path.Combine(Root, "mc");
    public int NasPort { get; private set; }
    /// <summary>
    /// Empty until StartAsync sets it; ServiceStartInfo falls back to it when no other API base is
    /// given.
    /// </summary>
    public string ApiBase { get; private set; } = "";

    /// <summary>
    /// Private so that sites come from StartAsync; TenantDir and NasRoot are not created here.
    /// </summary>
    private TestSite()
    {
        Root = Directory.CreateTempSubdirectory("lanvedex-test-").FullName;
        Directory.CreateDirectory(LocalDir);
        Directory.CreateDirectory(McData);
    }

    public static async Task<TestSite> StartAsync()
    {
        var site = new TestSite();
        // Written before the dashboard server starts, holding the same admin password that
        // ProvisionAgentAsync passes below.
        File.WriteAllText(Path.Combine(site.McData, "settings.json"), JsonSerializer.Serialize(new { admin_password = AdminPassword }));
        var mcPort = site.StartServer("mission_control.py", "--data", site.McData);
        site.ApiBase = $"http://127.0.0.1:{mcPort}";
        site.NasPort = site.StartNas(site.NasRoot, FtpUser, FtpPass);
        // Set for the whole process, so code in this test process that resolves the API base
        // reaches this site's dashboard.
        Environment.SetEnvironmentVariable("FENVANOR_API_BASE", site.ApiBase);

        // Needs the dashboard already listening, which StartServer waits for; the returned API key
        // goes into the tenant written next.
        var provisioned = await MissionControlClient.ProvisionAgentAsync(Tenant, AdminPassword, site.TenantDir);
        SiteBootstrap.CreateOrUpdate(new SiteBootstrapOptions
        {
            TenantDir = site.TenantDir,
            EmpName = Tenant,
            NasIp = "127.0.0.1",
            Username = FtpUser,
            FtpPasswordPlain = FtpPass,
            ApiKey = provisioned.ApiKey,
            FtpPort = site.NasPort,
            LocalPath = site.LocalDir,
            RemotePath = "/Backups/",
        });
        // Places the system rclone where the tenant expects it; File.Copy without overwrite throws
        // if the target already exists.
        File.Copy("/usr/bin/rclone", FenvanorPaths.RcloneExe(site.TenantDir));
        return site;
    }

    /// <summary>
    /// Tests also call this to start a second FTP server, for example an offsite target, which
    /// Dispose stops like the others.
    /// </summary>
    public int StartNas(string root, string user, string password) =>
        StartServer("nas_ftp.py", "--root", root, "--user", user, "--password", password);

    /// <summary>Debian's rsync daemon serving one read-only module with one user.</summary>
    public int StartRsyncDaemon(string module, string path, string user, string password)
    {
        // Limited to owner read and write because the rsync daemon refuses a secrets file that
        // other users can read.
        var secrets = Path.Combine(Root, "rsyncd.secrets");
        File.WriteAllText(secrets, $"{user}:{password}\n");
        File.SetUnixFileMode(secrets, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        var conf = Path.Combine(Root, "rsyncd.conf");
        // Chroot is off and uid and gid are the current user's numbers from id, so the daemon runs
        // without root.
        File.WriteAllText(conf, $"use chroot = false\nuid = {Id("-u")}\ngid = {Id("-g")}\n" +
                                $"[{module}]\npath = {path}\nread only = true\nauth users = {user}\nsecrets file = {secrets}\n");
        var port = FreePort();
        // --no-detach keeps rsync as the started process itself, so the tracked handle is the
        // daemon that Dispose kills.
        Start("/usr/bin/rsync", port, "--daemon", "--no-detach", "--config=" + conf, "--address=127.0.0.1", "--port=" + port);
        return port;
    }

    public RcloneRunner Rclone() => new(TenantDir, new FileAgentLogger(TenantDir));

    public TenantConfig Config() => IniConfigLoader.Load(TenantDir);

    public string WriteLocal(string relative, int size = 4096) => WriteFile(LocalDir, relative, size);

    /// <summary>
    /// Writes exactly size random bytes drawn from the full 0 to 255 range, so each call gives new
    /// content; parent folders are created as needed.
    /// </summary>
    public static string WriteFile(string root, string relative, int size = 4096)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Random.Shared.GetItems<byte>(Enumerable.Range(0, 256).Select(i => (byte)i).ToArray(), size));
        return path;
    }

    /// <summary>The agent's log, empty until it is written.</summary>
    public string ReadLog()
    {
        var path = Path.Combine(TenantDir, "Logs", "LanveDex.log");
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    /// <summary>
    /// Files land under Backups because the tenant's RemotePath is /Backups/ and the NAS server is
    /// started with NasRoot as its root.
    /// </summary>
    public string NasPath(string relative) => Path.Combine(NasRoot, "Backups", relative);

    /// <summary>Queues a command for the tenant's next heartbeat on the dashboard stand-in.</summary>
    public void Queue(string type, object? payload = null)
    {
        Directory.CreateDirectory(Path.Combine(McData, "queue"));
        // One JSON line per command, with type and payload, appended to McData/queue/acme.jsonl;
        // several calls queue several commands in order.
        File.AppendAllText(Path.Combine(McData, "queue", Tenant + ".jsonl"), JsonSerializer.Serialize(new { type, payload }) + "\n");
    }

    /// <summary>Bodies the dashboard stand-in received, oldest first (heartbeats, sync_reports, ...).</summary>
    public List<JsonElement> Received(string kind)
    {
        var file = Path.Combine(McData, kind + ".jsonl");
        if (!File.Exists(file))
            return [];
        // Each line is a JSON object whose body property is returned; Clone detaches the element
        // from its per-line document.
        return File.ReadLines(file).Select(l => JsonDocument.Parse(l).RootElement.GetProperty("body").Clone()).ToList();
    }

    /// <summary>Runs the built LanveDex.Service as a user does, with this tenant and dashboard.</summary>
    public async Task<(int Code, string Output)> RunServiceAsync(string mode, string? apiBase = null)
    {
        using var proc = Process.Start(ServiceStartInfo(mode, apiBase))!;
        // Both streams are read while waiting, so a full pipe cannot stall the child; after three
        // minutes the whole tree is killed and its output goes into a TimeoutException.
        var stdout = proc.StandardOutput.ReadToEndAsync();
        var stderr = proc.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        try
        {
            await proc.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            proc.Kill(entireProcessTree: true);
            throw new TimeoutException($"LanveDex.Service {mode} did not finish: {await stdout}{await stderr}");
        }
        // The output is all of stdout followed by all of stderr, not interleaved.
        return (proc.ExitCode, await stdout + await stderr);
    }

    public ProcessStartInfo ServiceStartInfo(string? mode, string? apiBase = null)
    {
        // The test binary's parent folder name picks the service build to run, for example Debug
        // from bin/Debug/net10.0.
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var dll = Path.Combine(RepoRoot, "002_Service", "src", "bin", config, "net10.0", "LanveDex.Service.dll");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.ArgumentList.Add(dll);
        if (mode is not null)
            psi.ArgumentList.Add(mode);
        // The child gets this tenant and a dashboard only through these variables; passing
        // UnreachableApiBase gives it a dashboard that is down.
        psi.Environment["LANVEDEX_DIR"] = TenantDir;
        psi.Environment["FENVANOR_API_BASE"] = apiBase ?? ApiBase;
        return psi;
    }

    /// <summary>A loopback address where nothing listens: the dashboard "down".</summary>
    public static string UnreachableApiBase() => $"http://127.0.0.1:{FreePort()}";

    private int StartServer(string script, params string[] args)
    {
        var port = FreePort();
        Start("/usr/bin/python3", port, [Path.Combine(RepoRoot, "stubs", script), "--port", port.ToString(), .. args]);
        return port;
    }

    private void Start(string exe, int port, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        _servers.Add(Process.Start(psi)!);
        // Polls every 100 ms for up to 15 seconds; the exception filter lets a SocketException
        // after the deadline escape and fail the test.
        for (var deadline = DateTime.UtcNow.AddSeconds(15); ; Thread.Sleep(100))
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline)
            {
            }
        }
    }

    private static int FreePort()
    {
        // Binding port 0 lets the OS pick a free loopback port, which is released at once so the
        // server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string Id(string flag)
    {
        // Returns the trimmed output of id, the numeric user id for -u or group id for -g.
        using var p = Process.Start(new ProcessStartInfo("id", flag) { RedirectStandardOutput = true })!;
        var text = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return text;
    }

    private static string FindRepoRoot()
    {
        // Walks from the test binary's folder toward the filesystem root and returns the first
        // folder holding the solution file.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "LanveDex.slnx")))
                return dir.FullName;
        throw new InvalidOperationException("LanveDex.slnx not found above " + AppContext.BaseDirectory);
    }

    public void Dispose()
    {
        foreach (var server in _servers)
        {
            // An InvalidOperationException from Kill or WaitForExit is ignored so the remaining
            // servers are still stopped; the wait lets the root be deleted afterwards.
            try { server.Kill(entireProcessTree: true); server.WaitForExit(5000); } catch (InvalidOperationException) { }
            server.Dispose();
        }
        // An IOException, such as a file still in use, leaves the temporary root behind instead of
        // failing the test.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
