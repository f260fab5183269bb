/*
 * Builds an inventory of backup pairs as a dictionary. For each enabled pair, it counts local
 * files and bytes, asks rclone for the remote size, and lists remote files. The per-pair results
 * and their remote totals are collected into one result, and rclone errors or unparsable output
 * are logged as warnings rather than thrown.
 */
using System.Text.Json;
using LanveDex.Core.Config;
using LanveDex.Core.Logging;
using LanveDex.Core.Rclone;

namespace LanveDex.Core.Inventory;

public static class NasInventoryEngine
{
    public static async Task<Dictionary<string, object?>> ScanAsync(TenantConfig config, RcloneRunner rclone, FileAgentLogger log, CancellationToken ct = default)
    {
        // Remote paths below use the FENVANOR_NAS: prefix, so that remote is configured before any
        // rclone call.
        await rclone.ConfigureNasRemoteAsync(config, ct);
        // The total, used and free capacity keys stay null because nothing here measures them.
        // Only the remote backup totals are filled in.
        var inv = new Dictionary<string, object?>
        {
            ["nas_total_bytes"] = null, ["nas_used_bytes"] = null, ["nas_free_bytes"] = null,
            ["nas_ftp_used_bytes"] = 0L,
            ["backup_remote_bytes"] = 0L,
            ["remote_file_count"] = 0,
            ["pairs"] = new List<object>(),
            ["scanned_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            ["space_source"] = "ftp_used_only",
            ["space_note"] = "Capacidade total definida no Mission Control",
        };

        long backupBytes = 0;
        int remoteCount = 0;
        var pairList = new List<object>();

        foreach (var pair in config.Pairs.Where(p => p.Enabled))
        {
            // For example, "D:\Data\" becomes "D:\Data" and "/backup/site/" becomes "backup/site".
            var local = pair.Local.TrimEnd('\\');
            var remoteRel = pair.Remote.TrimStart('/').TrimEnd('/');
            var remotePath = $"FENVANOR_NAS:{remoteRel}";
            var info = new Dictionary<string, object?>
            {
                ["local"] = local, ["remote"] = remoteRel,
                ["remote_bytes"] = 0L, ["remote_file_count"] = 0,
                ["local_bytes"] = 0L, ["local_file_count"] = 0,
                ["files"] = new List<object>(),
            };

            if (Directory.Exists(local))
            {
                long localBytes = 0;
                int localCount = 0;
                // AttributesToSkip = 0 includes hidden and system files, which the default options
                // skip. Unreadable folders are passed over, and a file whose length cannot be read
                // still counts but adds 0 bytes.
                foreach (var file in Directory.EnumerateFiles(local, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }))
                {
                    localCount++;
                    try { localBytes += new FileInfo(file).Length; } catch { /* ignore */ }
                }
                info["local_file_count"] = localCount;
                info["local_bytes"] = localBytes;
            }

            // If the command fails or its JSON cannot be parsed, the pair keeps a remote_bytes of
            // 0 and a remote_file_count of 0.
            var (sizeCode, sizeJson, sizeErr) = await rclone.RunCliAsync(new[] { "size", remotePath, "--json" }, ct);
            if (sizeCode != 0)
                log.Warn($"NAS size falhou ({remoteRel}): {sizeErr.Trim()}");
            if (sizeCode == 0 && !string.IsNullOrWhiteSpace(sizeJson))
            {
                try
                {
                    using var doc = JsonDocument.Parse(sizeJson);
                    var root = doc.RootElement;
                    info["remote_bytes"] = root.TryGetProperty("bytes", out var by) ? by.GetInt64() : 0L;
                    info["remote_file_count"] = root.TryGetProperty("count", out var c) ? c.GetInt32() : 0;
                }
                catch (Exception ex)
                {
                    log.Warn($"NAS size parse: {ex.Message}");
                }
            }

            var files = (List<object>)info["files"]!;
            // The listing reaches at most five levels deep, and only the first 5000 entries are
            // kept per pair.
            var (listCode, listJson, listErr) = await rclone.RunCliAsync(new[] { "lsjson", remotePath, "--files-only", "--max-depth", "5" }, ct);
            if (listCode != 0)
                log.Warn($"NAS lsjson falhou ({remoteRel}): {listErr.Trim()}");
            if (listCode == 0 && !string.IsNullOrWhiteSpace(listJson) && listJson.Trim() != "[]")
            {
                try
                {
                    using var doc = JsonDocument.Parse(listJson);
                    int idx = 0;
                    foreach (var el in doc.RootElement.EnumerateArray())
                    {
                        if (idx++ >= 5000) break;
                        // The directory part of Path is joined to remoteRel. For example,
                        // remoteRel "backup/site" with Path "a/b/f.txt" gives "backup/site/a/b",
                        // while a top-level file gives just "backup/site". The TrimStart handles
                        // an empty remoteRel.
                        var dir = el.TryGetProperty("Path", out var p) ? Path.GetDirectoryName(p.GetString())?.Replace('\\', '/') : null;
                        files.Add(new Dictionary<string, object?>
                        {
                            ["file"] = el.TryGetProperty("Name", out var n) ? n.GetString() : "",
                            ["path"] = string.IsNullOrEmpty(dir) ? info["remote"] : $"{remoteRel}/{dir}".TrimStart('/'),
                            ["size"] = el.TryGetProperty("Size", out var s) ? s.GetInt64() : 0L,
                            ["time"] = el.TryGetProperty("ModTime", out var t) ? t.GetString() : "",
                            ["status"] = "On NAS",
                        });
                    }
                }
                catch (Exception ex)
                {
                    log.Warn($"NAS lsjson parse: {ex.Message}");
                }
            }

            // These casts rely on remote_bytes always holding a long and remote_file_count always
            // holding an int, as set above.
            backupBytes += (long)(info["remote_bytes"] ?? 0L);
            remoteCount += (int)(info["remote_file_count"] ?? 0);
            pairList.Add(info);
        }

        inv["pairs"] = pairList;
        inv["backup_remote_bytes"] = backupBytes;
        inv["remote_file_count"] = remoteCount;
        // FTP usage is reported as the summed remote backup size, since no other usage figure is
        // collected.
        inv["nas_ftp_used_bytes"] = backupBytes;
        return inv;
    }
}
