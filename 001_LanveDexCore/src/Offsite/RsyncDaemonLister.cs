using System.Diagnostics;
using System.Text.RegularExpressions;

namespace LanveDex.Core.Offsite;

/// <summary>rsync:// list-only via rsync.exe (with RSYNC_PASSWORD).</summary>
public static class RsyncDaemonLister
{
    public static (bool Ok, Dictionary<string, long> Files, long Bytes, int FileCount, string? Error) ListRecursive(
        string tenantDir,
        string host,
        string user,
        string password,
        int port,
        string modulePath)
    {
        var exe = FindRsyncExe(tenantDir);
        if (exe is null)
            return (false, new(), 0, 0, "rsync.exe em falta — Git for Windows ou copie rsync.exe para C:\\Bats");

        var rel = modulePath.Replace('\\', '/').Trim().Trim('/');
        if (string.IsNullOrEmpty(rel))
            return (false, new(), 0, 0, "Caminho/modulo rsync em falta");

        var parts = rel.Split('/', 2);
        var module = parts[0];
        var sub = parts.Length > 1 ? parts[1].Trim('/') : "";
        // A port below 1 falls back to the rsync daemon default of 873.
        if (port < 1) port = 873;
        var url = string.IsNullOrEmpty(sub)
            ? $"rsync://{user}@{host}:{port}/{module}/"
            : $"rsync://{user}@{host}:{port}/{module}/{sub}/";

        var psi = new ProcessStartInfo
        {
            FileName = exe,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(exe)
        };
        psi.ArgumentList.Add("--list-only");
        psi.ArgumentList.Add("-r");
        psi.ArgumentList.Add("--timeout=120");
        psi.ArgumentList.Add(url);
        psi.Environment["RSYNC_PASSWORD"] = password;

        using var proc = Process.Start(psi);
        if (proc is null)
            return (false, new(), 0, 0, "rsync failed to start");
        // stderr is drained alongside stdout, so a large stderr output cannot fill its pipe and
        // stall.
        var stderrTask = proc.StandardError.ReadToEndAsync();
        var stdout = proc.StandardOutput.ReadToEnd();
        var stderr = stderrTask.Result;
        // Both streams have already been read to the end before this point, so the 120-second wait
        // only covers process shutdown.
        proc.WaitForExit(120_000);
        if (proc.ExitCode != 0)
        {
            var tail = (stdout + stderr).Trim();
            if (tail.Length > 200) tail = tail[..200];
            return (false, new(), 0, 0, $"rsync list falhou ({proc.ExitCode}) {tail}");
        }

        var files = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        long bytes = 0;
        // The regex matches a permissions column, then a size that may contain commas, a
        // yyyy/MM/dd date and an HH:mm:ss time, and takes everything after them as the path,
        // spaces included. A size of "1,234,567" parses as 1234567.
        var entryMatch = new Regex(
            @"^\S+\s+([\d,]+)\s+\d{4}/\d{2}/\d{2}\s+\d{2}:\d{2}:\d{2}\s+(.+)$",
            RegexOptions.Compiled);

        foreach (var raw in stdout.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // Directory rows start with "d" and are dropped. Other lines that do not fit the
            // pattern are ignored below.
            if (line.Length == 0 || line.StartsWith("d", StringComparison.Ordinal))
                continue;

            var m = entryMatch.Match(line);
            if (!m.Success)
                continue;

            // A size that cannot be parsed is stored as 0.
            _ = long.TryParse(m.Groups[1].Value.Replace(",", ""), out var size);
            var relPath = m.Groups[2].Value.Trim().Replace('\\', '/');
            files[relPath] = size;
            bytes += size;
        }

        return (true, files, bytes, files.Count, null);
    }

    public static string? FindRsyncExe(string tenantDir)
    {
        // The first candidate that exists wins: the tenant folder, the tenant's rsync\bin folder,
        // then Git under Program Files and Program Files (x86).
        foreach (var p in new[]
        {
            Path.Combine(tenantDir, "rsync.exe"),
            Path.Combine(tenantDir, "rsync", "bin", "rsync.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git", "usr", "bin", "rsync.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Git", "usr", "bin", "rsync.exe")
        })
        {
            if (File.Exists(p))
                return p;
        }

        return null;
    }
}
