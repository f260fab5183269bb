using System.Diagnostics;
using System.Text;
using System.Text.Json;
using LanveDex.Core.Logging;

namespace LanveDex.Core.Engine;

/// <summary>
/// Filename is a bare name resolved under the tenant, staging and temp folders, and it is matched
/// case-insensitively against the service and tray executable names. A null or blank Sha256 skips
/// the hash check.
/// </summary>
public sealed record AgentReleaseArtifact(string Filename, string Url, string? Sha256);

/// <summary>Descarrega e aplica ficheiros do LanveDex após receber comando remoto.</summary>
public static class AgentBinaryUpdater
{
    /// <summary>Binario corrompido (stub onefile) deixa o servico em falha 1067.</summary>
    public const long MinHealthyAgentExeBytes = 12_000_000;

    /// <summary>
    /// Writes to destinationPath plus ".download" and moves the file onto destinationPath only
    /// after the optional hash check passes. A failed download or a hash mismatch therefore leaves
    /// any existing destination file untouched.
    /// </summary>
    public static async Task DownloadAndVerifyAsync(string url, string? expectedSha256, string destinationPath, CancellationToken ct = default)
    {
        var tmp = destinationPath + ".download";
        if (File.Exists(tmp))
            File.Delete(tmp);

        // The eight-minute timeout covers the whole request, including streaming the body into the
        // file.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(8) };
        // The write stream is closed when this block ends, before the file is reopened for hashing
        // and moved.
        await using (var fs = File.Create(tmp))
        {
            var stream = await http.GetStreamAsync(url, ct);
            await stream.CopyToAsync(fs, ct);
        }

        if (!string.IsNullOrWhiteSpace(expectedSha256))
        {
            await using var fs = File.OpenRead(tmp);
            // Convert.ToHexString returns uppercase hex and the expected value is trimmed, so both
            // are lowercased. For example, " AB12… " and "ab12…" compare as equal.
            var hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
            var expected = expectedSha256.Trim().ToLowerInvariant();
            if (hash != expected)
            {
                // The partial download is removed before throwing, and the destination is never
                // reached.
                try { File.Delete(tmp); } catch { /* ignore */ }
                throw new InvalidOperationException($"SHA256 invalido para {Path.GetFileName(destinationPath)} (esperado {expected}, obtido {hash})");
            }
        }

        // File.Move is called without overwrite and would throw if the target exists, so the old
        // file is removed first.
        if (File.Exists(destinationPath))
            File.Delete(destinationPath);
        File.Move(tmp, destinationPath);
    }

    /// <summary>
    /// Prefers the "artifacts" array and skips entries whose filename or url is missing or blank;
    /// sha256 is optional. If the array is absent, is not an array, or yields no usable entry, a
    /// single artifact is built from the fallback arguments, but only when both the fallback url
    /// and filename are non-blank. Otherwise an empty list is returned.
    /// </summary>
    public static IReadOnlyList<AgentReleaseArtifact> ParseArtifactsFromPayload(JsonElement payload, string? fallbackUrl, string? fallbackSha, string? fallbackFilename)
    {
        if (payload.TryGetProperty("artifacts", out var artifactsEl) && artifactsEl.ValueKind == JsonValueKind.Array)
        {
            var list = new List<AgentReleaseArtifact>();
            foreach (var a in artifactsEl.EnumerateArray())
            {
                var name = a.TryGetProperty("filename", out var fn) ? fn.GetString() : null;
                var u = a.TryGetProperty("url", out var urlEl) ? urlEl.GetString() : null;
                var sha = a.TryGetProperty("sha256", out var sh) ? sh.GetString() : null;
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(u))
                    continue;
                list.Add(new AgentReleaseArtifact(name, u, sha));
            }
            if (list.Count > 0)
                return list;
        }

        if (!string.IsNullOrWhiteSpace(fallbackUrl) && !string.IsNullOrWhiteSpace(fallbackFilename))
            return [new AgentReleaseArtifact(fallbackFilename, fallbackUrl, fallbackSha)];

        return [];
    }

    /// <summary>
    /// Returns (false, …) only for an empty list; download, hash, path and launch failures surface
    /// as exceptions. In the script route, the method returns success as soon as the script is
    /// launched, and the script does the actual copy later.
    /// </summary>
    public static async Task<(bool Ok, string Message)> ApplyArtifactsAsync(
        string tenantDir,
        IReadOnlyList<AgentReleaseArtifact> artifacts,
        FileAgentLogger? log,
        bool restartService,
        int? waitForTrayProcessId,
        bool elevateForServiceControl = false,
        CancellationToken ct = default)
    {
        if (artifacts.Count == 0)
            return (false, "Nenhum binario na actualizacao.");

        // A GUID in "N" format gives each call its own temp folder, so concurrent or leftover runs
        // do not collide.
        var tempDir = Path.Combine(Path.GetTempPath(), $"LanveDex-upd-{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempDir);

        // Staging sits under the tenant folder and is not deleted here, because the launched
        // scripts copy from it after this method returns.
        var stagingDir = Path.Combine(tenantDir, "Logs", "update-staging");
        Directory.CreateDirectory(stagingDir);
        var updateLog = Path.Combine(tenantDir, "Logs", "fenvanor-update-apply.log");

        try
        {
            // Every name is checked against all three folders before any download starts, so a bad
            // name aborts the update with nothing fetched.
            foreach (var art in artifacts)
            {
                CombineInside(tenantDir, art.Filename);
                CombineInside(stagingDir, art.Filename);
                CombineInside(tempDir, art.Filename);
            }

            foreach (var art in artifacts)
            {
                var temp = CombineInside(tempDir, art.Filename);
                log?.Info($"Download {art.Filename}...");
                await DownloadAndVerifyAsync(art.Url, art.Sha256, temp, ct);

                var staged = CombineInside(stagingDir, art.Filename);
                File.Copy(temp, staged, overwrite: true);
            }

            (string Dest, string Staged)? servicePair = null;
            (string Dest, string Staged)? trayPair = null;
            // Only the service and tray executable names are recognised. If a name appears twice,
            // the later entry wins.
            foreach (var art in artifacts)
            {
                var dest = CombineInside(tenantDir, art.Filename);
                var staged = CombineInside(stagingDir, art.Filename);
                if (art.Filename.Equals("LanveDex.Service.exe", StringComparison.OrdinalIgnoreCase))
                    servicePair = (dest, staged);
                else if (art.Filename.Equals("LanveDex.Tray.exe", StringComparison.OrdinalIgnoreCase))
                    trayPair = (dest, staged);
            }

            // In this route the script copies only the service and tray pairs, and no file is
            // copied directly from this method.
            if (restartService && servicePair is not null)
            {
                var scriptPath = await WriteCombinedUpdateScriptAsync(tenantDir, updateLog, servicePair.Value, trayPair, waitForTrayProcessId, ct);
                LaunchUpdateScript(scriptPath, elevateForServiceControl, log);
                // With waitForTrayProcessId 1234 and a tray artifact, the message says the GUI
                // restarts when this window closes. With a tray artifact but no positive id, it
                // asks the user to reopen the tray. Without a tray artifact, it mentions only the
                // service restart.
                var suffix = waitForTrayProcessId is > 0 && trayPair is not null
                    ? " Aceite o UAC se aparecer. O GUI reinicia ao fechar esta janela."
                    : trayPair is not null
                        ? " Aceite o UAC se aparecer. Reabra LanveDex.Tray depois."
                        : " Aceite o UAC se aparecer (reinicio do servico).";
                var names = string.Join(", ", artifacts.Select(a => a.Filename));
                return (true, $"Actualizacao agendada: {names}.{suffix} Ver Logs\\fenvanor-update-apply.log");
            }

            // This route runs when no restart is requested or no service executable is in the
            // list. In that case the service executable, if present, is copied directly like any
            // other file.
            foreach (var art in artifacts)
            {
                var dest = CombineInside(tenantDir, art.Filename);
                var staged = CombineInside(stagingDir, art.Filename);
                // The running tray exe is copied by its script once the tray has exited.
                if (!File.Exists(staged) || (trayPair is not null && waitForTrayProcessId is > 0 && staged == trayPair.Value.Staged))
                    continue;
                File.Copy(staged, dest, overwrite: true);
                log?.Info($"Actualizado {art.Filename}");
            }

            // The tray executable was skipped above, and this script waits for that process to
            // exit before copying. It runs without elevation.
            if (trayPair is not null && waitForTrayProcessId is > 0)
            {
                var scriptPath = await WriteTrayOnlyScriptAsync(tenantDir, updateLog, trayPair.Value, waitForTrayProcessId.Value, ct);
                LaunchUpdateScript(scriptPath, elevate: false, log);
                return (true, "Actualizado LanveDex.Tray.exe ao fechar esta janela.");
            }

            var namesDone = string.Join(", ", artifacts.Select(a => a.Filename));
            return (true, $"Actualizado: {namesDone}.");
        }
        finally
        {
            // Runs on success and on exception. A failed delete is swallowed so that it cannot
            // hide the real result or error.
            try { Directory.Delete(tempDir, true); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Both paths are normalised with GetFullPath, and the result must start with the base folder
    /// plus a trailing separator. This rejects "..\x.exe" and absolute names, and the separator
    /// stops base "C:\T" from accepting "C:\T2\x.exe". An empty base is treated as the current
    /// folder. The combined path is returned without normalisation.
    /// </summary>
    private static string CombineInside(string baseDir, string fileName)
    {
        var path = Path.Combine(baseDir, fileName);
        var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        if (!Path.EndsInDirectorySeparator(root))
            root += Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Nome de ficheiro invalido: {fileName}");
        return path;
    }

    /// <summary>
    /// The script stops the LanveDex service and polls its state every 2 seconds. It gives up after
    /// 46 queries, about 90 seconds. It then copies the service executable with timed retries and
    /// fails if the copied size is below MinHealthyAgentExeBytes. Finally it starts the service,
    /// waits 3 seconds and runs the tray block. Every step appends to updateLog.
    /// </summary>
    private static async Task<string> WriteCombinedUpdateScriptAsync(
        string tenantDir,
        string updateLog,
        (string Dest, string Staged) service,
        (string Dest, string Staged)? tray,
        int? waitForTrayProcessId,
        CancellationToken ct)
    {
        var scriptPath = Path.Combine(tenantDir, "Logs", "fenvanor-apply-update.cmd");
        // A value of 0 makes the script's "gtr 0" test false, so it copies the tray without
        // waiting for a process.
        var trayId = waitForTrayProcessId is > 0 ? waitForTrayProcessId.Value : 0;

        // Empty when there is no tray artifact. Otherwise it polls tasklist until the tray PID is
        // gone, copies through the same :copyfile routine (with the same retries and size minimum)
        // and relaunches the tray.
        var trayBlock = tray is null ? "" : $@"
if {trayId} gtr 0 (
  :waittray
  tasklist /FI ""PID eq {trayId}"" 2>nul | find ""{trayId}"" >nul && (timeout /t 2 /nobreak >nul & goto waittray)
)
call :copyfile ""{tray.Value.Staged}"" ""{tray.Value.Dest}""
start """" ""{tray.Value.Dest}""
";

        var script = $@"
@echo off
setlocal
set LOG={updateLog}
echo ===== %DATE% %TIME% fenvanor apply-update =====>>""%LOG%""
call :log Parar servico LanveDex...
sc stop LanveDex>>""%LOG%"" 2>&1
set /a N=0
:waitstop
sc query LanveDex 2>nul | find ""STOPPED"">nul && goto stopped
set /a N+=1
if %N% gtr 45 (
  call :log ERRO: servico nao parou a tempo
  exit /b 1
)
timeout /t 2 /nobreak >nul
goto waitstop
:stopped
call :copyfile ""{service.Staged}"" ""{service.Dest}""
call :log Iniciar servico...
sc start LanveDex>>""%LOG%"" 2>&1
timeout /t 3 /nobreak >nul
{trayBlock}
call :log Concluido
exit /b 0
:copyfile
set /a T=0
:copytry
copy /Y ""%~1"" ""%~2"">nul
if errorlevel 1 (
  set /a T+=1
  if %T% gtr 30 (
    call :log ERRO copy %~2
    exit /b 1
  )
  timeout /t 2 /nobreak >nul
  goto copytry
)
for %%A in (""%~2"") do set SZ=%%~zA
if %SZ% lss {MinHealthyAgentExeBytes} (
  call :log ERRO ficheiro pequeno demais %~2 bytes=%SZ%
  exit /b 1
)
call :log OK %~2 bytes=%SZ%
exit /b 0
:log
echo %DATE% %TIME% %~1>>""%LOG%""
exit /b 0
";
        // The script keeps a fixed name under Logs, so each run overwrites the previous one.
        await File.WriteAllTextAsync(scriptPath, script, ct);
        return scriptPath;
    }

    /// <summary>
    /// Waits until the given PID no longer appears in tasklist, then copies once, logging the copy
    /// output, and starts the tray. Unlike the combined script, it has no retry and no size check.
    /// </summary>
    private static async Task<string> WriteTrayOnlyScriptAsync(
        string tenantDir,
        string updateLog,
        (string Dest, string Staged) tray,
        int trayProcessId,
        CancellationToken ct)
    {
        var scriptPath = Path.Combine(tenantDir, "Logs", "fenvanor-apply-tray.cmd");
        var script = $@"
@echo off
set LOG={updateLog}
:wait
tasklist /FI ""PID eq {trayProcessId}"" 2>nul | find ""{trayProcessId}"" >nul && (timeout /t 2 /nobreak >nul & goto wait)
copy /Y ""{tray.Staged}"" ""{tray.Dest}"" >>""%LOG%"" 2>&1
start """" ""{tray.Dest}""
";
        await File.WriteAllTextAsync(scriptPath, script, ct);
        return scriptPath;
    }

    private static void LaunchUpdateScript(string scriptPath, bool elevate, FileAgentLogger? log)
    {
        try
        {
            // UseShellExecute is required for the "runas" verb, which requests elevation through a
            // UAC prompt.
            Process.Start(new ProcessStartInfo
            {
                FileName = scriptPath,
                UseShellExecute = true,
                Verb = elevate ? "runas" : null,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            log?.Info(elevate ? $"Script de actualizacao (UAC) — Logs\\fenvanor-apply-update.cmd" : $"Script de actualizacao — {Path.GetFileName(scriptPath)}");
        }
        catch (Exception ex)
        {
            // The failure is logged and then rethrown, so ApplyArtifactsAsync propagates it rather
            // than reporting success.
            log?.Warn($"Nao foi possivel iniciar actualizacao: {ex.Message}");
            throw;
        }
    }
}
