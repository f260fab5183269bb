/*
 * Runs the tenant's rclone executable as a child process with the tenant's own config file, in
 * three ways. Short CLI calls capture stdout and stderr, plain runs wait for the exit code, and
 * live runs tail the JSON log while rclone works and push progress into a shared LiveSyncState.
 * ConfigureNasRemoteAsync uses the CLI path to rebuild the FTP remote. The two run paths append
 * common tuning, logging and filter arguments to the caller's command, and the log they write is
 * what the log and progress parsers read.
 */
using System.Diagnostics;
using LanveDex.Core.Config;
using LanveDex.Core.Logging;
using LanveDex.Core.Security;
using LanveDex.Core.Sync;

namespace LanveDex.Core.Rclone;

public sealed class RcloneRunner
{
    private readonly string _tenantDir;
    private readonly FileAgentLogger _log;

    public RcloneRunner(string tenantDir, FileAgentLogger log)
    {
        _tenantDir = tenantDir;
        _log = log;
        // Creates the log folder and, if absent, a config file holding only a comment line, so the
        // path given to rclone in RCLONE_CONFIG exists before the first run.
        Directory.CreateDirectory(FenvanorPaths.RcloneLogsDir(_tenantDir));
        if (!File.Exists(FenvanorPaths.RcloneConfig(_tenantDir)))
            File.WriteAllText(FenvanorPaths.RcloneConfig(_tenantDir), "; Fenvanor Agent\r\n");
    }

    /// <summary>
    /// Recreates the FENVANOR_NAS FTP remote from the tenant config, storing the password only in
    /// rclone's obscured form.
    /// </summary>
    public async Task ConfigureNasRemoteAsync(TenantConfig config, CancellationToken ct = default)
    {
        // A missing password stops here, before any rclone call is made.
        var plain = FtpPassword.GetPlain(config) ?? throw new InvalidOperationException("FTP password missing");
        try
        {
            (int code, string stdout, string stderr) = await RunCliAsync(["obscure", plain], ct);
            var obscured = stdout.Trim();
            if (code != 0 || string.IsNullOrEmpty(obscured))
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(stderr) ? "rclone obscure failed" : stderr.Trim());

            // The delete result is ignored, so a remote that does not exist yet does not block the
            // create that follows.
            await RunCliAsync(["config", "delete", "FENVANOR_NAS"], ct);
            (code, _, stderr) = await RunCliAsync([
                "config", "create", "FENVANOR_NAS", "ftp",
                "host=" + config.NasIp,
                "user=" + config.Username,
                "pass=" + obscured,
                "port=" + config.FtpPort,
                "passive=true",
                "--non-interactive"
            ], ct);
            if (code != 0)
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(stderr) ? "rclone config create failed" : stderr.Trim());
        }
        finally
        {
            plain = string.Empty;
        }
    }

    public async Task<int> RunAsync(string[] commandArgs, string logFile, bool quickProbe = false, CancellationToken ct = default)
    {
        return await RunInternalAsync(commandArgs, logFile, quickProbe, live: false, liveState: null, onUpdate: null, ct);
    }

    public async Task<int> RunLiveAsync(string[] commandArgs, string logFile, LiveSyncState liveState, Action<LiveSyncState>? onUpdate, CancellationToken ct = default)
    {
        return await RunInternalAsync(commandArgs, logFile, quickProbe: false, live: true, liveState, onUpdate, ct);
    }

    private async Task<int> RunInternalAsync(string[] commandArgs, string logFile, bool quickProbe, bool live, LiveSyncState? liveState, Action<LiveSyncState>? onUpdate, CancellationToken ct)
    {
        // The old log is removed so the parsers and the live tail see only this run's lines.
        if (File.Exists(logFile))
            try { File.Delete(logFile); } catch { }

        // Base arguments follow the caller's command, so the same tuning, JSON log and filters
        // apply to every run made through here.
        var args = commandArgs.Concat(BuildBaseArgs(logFile, quickProbe, live)).ToArray();
        var exe = FenvanorPaths.RcloneExe(_tenantDir);
        if (!File.Exists(exe))
            throw new FileNotFoundException("rclone.exe missing", exe);

        _log.Debug("Rclone: " + string.Join(' ', commandArgs.Take(3)) + "...");

        var psi = new ProcessStartInfo
        {
            FileName = exe,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        psi.Environment["RCLONE_CONFIG"] = FenvanorPaths.RcloneConfig(_tenantDir);

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start rclone");
        // Cancelling ends rclone as well, and a live run is no longer active.
        using var onCancel = ct.Register(() =>
        {
            try { proc.Kill(entireProcessTree: true); } catch { }
            if (liveState is not null) liveState.IsActive = false;
        });

        // Live mode polls the log every 350 ms while rclone runs, marking the state active before
        // the first poll and inactive after the last.
        if (live && liveState is not null)
        {
            liveState.IsActive = true;
            onUpdate?.Invoke(liveState);
            long pos = 0;
            while (!proc.HasExited)
            {
                ct.ThrowIfCancellationRequested();
                TailLog(logFile, ref pos, liveState, onUpdate);
                await Task.Delay(350, ct);
            }
            // A final tail picks up lines written after the last poll; each line is applied once.
            TailLog(logFile, ref pos, liveState, onUpdate);
            liveState.IsActive = false;
            onUpdate?.Invoke(liveState);
        }
        else
        {
            // Non-live runs just wait for exit; on cancellation the registration above kills
            // rclone and WaitForExitAsync throws.
            await proc.WaitForExitAsync(ct);
            return proc.ExitCode;
        }

        // Live runs reach here after the loop has seen the exit, so this wait normally returns at
        // once.
        if (!proc.HasExited)
            await proc.WaitForExitAsync(ct);
        return proc.ExitCode;
    }

    /// <summary>
    /// pos is a byte offset into the log that the caller keeps across polls. The method reads from
    /// it to the end, applies the complete lines and advances pos by their UTF-8 byte count. E.g.
    /// new text "{a}\n{b" applies "{a}" and moves pos 4 bytes, leaving "{b" for the next poll.
    /// </summary>
    private static void TailLog(string logFile, ref long pos, LiveSyncState state, Action<LiveSyncState>? onUpdate)
    {
        if (!File.Exists(logFile))
            return;
        try
        {
            // ReadWrite sharing lets the log be read while rclone still has it open for writing.
            using var fs = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (fs.Length <= pos)
                return;
            fs.Seek(pos, SeekOrigin.Begin);
            using var sr = new StreamReader(fs);
            // Only whole lines are applied; a line rclone is still writing waits for the next poll.
            var text = sr.ReadToEnd();
            var complete = text[..(text.LastIndexOf('\n') + 1)];
            foreach (var line in complete.Split('\n'))
                RcloneLiveProgressParser.ApplyJsonLine(line.TrimEnd('\r'), state);
            // pos moves only after the lines have been applied, so a read that throws leaves it in
            // place for the next poll.
            pos += System.Text.Encoding.UTF8.GetByteCount(complete);
            onUpdate?.Invoke(state);
        }
        catch { }
    }

    /// <summary>
    /// Used for short commands whose output matters, such as obscure and config. It adds no base
    /// arguments and writes no log.
    /// </summary>
    public async Task<(int ExitCode, string Stdout, string Stderr)> RunCliAsync(string[] args, CancellationToken ct = default)
    {
        var exe = FenvanorPaths.RcloneExe(_tenantDir);
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        psi.Environment["RCLONE_CONFIG"] = FenvanorPaths.RcloneConfig(_tenantDir);

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start rclone");
        // Stdout and stderr are read together, so heavy stderr output cannot stall rclone before
        // stdout ends.
        var stderrTask = proc.StandardError.ReadToEndAsync(ct);
        var stdout = await proc.StandardOutput.ReadToEndAsync(ct);
        var stderr = await stderrTask;
        await proc.WaitForExitAsync(ct);
        return (proc.ExitCode, stdout, stderr);
    }

    /// <summary>
    /// Quick probes use fewer checkers and transfers, one retry and short timeouts, while full runs
    /// use more parallelism, more retries and a 45-minute timeout. Both compare by size only, write
    /// an INFO JSON log for the parsers, and exclude temporary, lock and system files, plus empty
    /// files through --min-size 1B.
    /// </summary>
    private static string[] BuildBaseArgs(string logFile, bool quickProbe, bool live = false)
    {
        // Live runs emit stats every second so the tail sees frequent progress; other runs emit
        // them every 30 seconds.
        var stats = live ? "1s" : "30s";
        var filters = new[]
        {
            "--exclude", "*.tmp", "--exclude", "*.temp", "--exclude", "*.partial",
            "--exclude", "~*", "--exclude", "Thumbs.db", "--exclude", "desktop.ini", "--exclude", "*.lck",
            "--min-size", "1B"
        };

        if (quickProbe)
        {
            return
            [
                "--checkers", "4", "--transfers", "2", "--ftp-concurrency", "2",
                "--retries", "1", "--low-level-retries", "2", "--timeout", "2m", "--contimeout", "15s",
                "--size-only",
                "--log-file", logFile, "--log-level", "INFO", "--use-json-log",
                "--stats", stats,
                .. filters
            ];
        }

        return
        [
            "--checkers", "8", "--transfers", "4", "--multi-thread-streams", "4",
            "--ftp-concurrency", "4",
            "--retries", "8", "--low-level-retries", "15", "--timeout", "45m", "--contimeout", "90s",
            "--size-only",
            "--buffer-size", "32M", "--use-mmap",
            "--log-file", logFile, "--log-level", "INFO", "--use-json-log",
            "--stats", stats,
            .. filters
        ];
    }
}
