/*
 * Compares the files under an onsite root on the NAS remote with an offsite copy by relative path
 * and byte size, and returns a result dictionary. The offsite listing comes from one of three
 * places, tried in this order: an rsync daemon, an rclone remote rebuilt from the payload's
 * credentials, or a path-to-size map carried in the payload. Both listings are reduced to keys
 * relative to their roots, and CompareMaps then sorts each path into matched, missing, extra or
 * size mismatch. A bad payload or a failed listing is returned as an ok=false dictionary from
 * Error instead of being thrown.
 */
using System.Text;
using System.Text.Json;
using LanveDex.Core.Config;
using LanveDex.Core.Logging;
using LanveDex.Core.Rclone;

namespace LanveDex.Core.Offsite;

public sealed class OffsiteCompareEngine
{
    private readonly TenantConfig _config;
    private readonly FileAgentLogger _log;
    private readonly RcloneRunner _rclone;

    public OffsiteCompareEngine(TenantConfig config, FileAgentLogger log, RcloneRunner rclone)
    {
        _config = config;
        _log = log;
        _rclone = rclone;
    }

    public async Task<Dictionary<string, object?>> CompareAsync(JsonElement payload, CancellationToken ct = default)
    {
        // The NAS remote is set up before anything is read, because the onsite listing at the
        // FENVANOR_NAS: prefix depends on it.
        await _rclone.ConfigureNasRemoteAsync(_config, ct);

        // onsite_root wins over strip_prefix, and the empty string is used when neither is
        // present. A JSON null gives null here, which the blank check below also rejects.
        string? onRoot = payload.TryGetProperty("onsite_root", out var orProp) ? orProp.GetString()?.Trim().Trim('/')
                     : (payload.TryGetProperty("strip_prefix", out var spProp) ? spProp.GetString()?.Trim().Trim('/') : "");

        string? offRoot = payload.TryGetProperty("path", out var pProp) ? pProp.GetString()?.Trim().Trim('/') : "";
        string? host = payload.TryGetProperty("host", out var hProp) ? hProp.GetString() : "";
        string? user = payload.TryGetProperty("user", out var uProp) ? uProp.GetString() : "";
        string? pass = payload.TryGetProperty("password", out var passProp) ? passProp.GetString() : "";
        // The port falls back to 22 when it is absent or is not a 32-bit integer.
        int port = payload.TryGetProperty("port", out var portProp) && portProp.TryGetInt32(out var portInt) ? portInt : 22;
        string? proto = payload.TryGetProperty("protocol", out var prProp) ? prProp.GetString()?.ToLowerInvariant() : "sftp";

        if (string.IsNullOrWhiteSpace(onRoot) || string.IsNullOrWhiteSpace(offRoot))
            return Error("Indique a raiz onsite (ex: Daily) e a raiz offsite (ex: RSyncDaily)");

        _log.Info($"Offsite compare: onsite={onRoot} offsite={offRoot} via {proto}");

        var onsite = await RcloneFileMap.ListRecursiveAsync(_rclone, $"FENVANOR_NAS:{onRoot}", ct);
        if (!onsite.Ok) return Error($"Onsite {onRoot}: {onsite.Error}");

        Dictionary<string, long> offsiteFiltered;
        long offsiteBytes;
        int offsiteFileCount;

        // All three credentials must be non-blank to list a live remote. Otherwise the payload has
        // to carry offsite_files.
        if (!string.IsNullOrWhiteSpace(host) && !string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(pass))
        {
            // Port 873 alone picks the rsync daemon path, whatever the protocol says. proto is
            // then overwritten, so the result reports "rsync".
            if (port == 873 || proto == "rsync")
            {
                _log.Info($"Offsite rsync daemon {host}:{port}/{offRoot}");
                var rsync = RsyncDaemonLister.ListRecursive(_config.TenantDir, host, user, pass, port, offRoot);
                if (!rsync.Ok) return Error($"Offsite {offRoot}: {rsync.Error}");
                // The rsync listing is already relative to the module path it was given, so it
                // skips FilterByRoot.
                offsiteFiltered = rsync.Files;
                offsiteBytes = rsync.Bytes;
                offsiteFileCount = rsync.FileCount;
                proto = "rsync";
            }
            else
            {
                await ConfigureOffsiteRemote(host, user, pass, port, proto ?? "sftp", ct);
                var remote = await RcloneFileMap.ListRecursiveAsync(_rclone, $"FENVANOR_OFFSITE:{offRoot}", ct);
                if (!remote.Ok) return Error($"Offsite {offRoot}: {remote.Error}");
                // FilterByRoot removes the offRoot prefix in case rclone's keys include it. Keys
                // without it stay unchanged.
                offsiteFiltered = FilterByRoot(remote.Files, offRoot);
                offsiteBytes = offsiteFiltered.Values.Sum();
                offsiteFileCount = offsiteFiltered.Count;
            }
        }
        else if (payload.TryGetProperty("offsite_files", out var filesProp) && filesProp.ValueKind == JsonValueKind.Object)
        {
            // Tunnel Mode
            offsiteFiltered = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in filesProp.EnumerateObject())
                offsiteFiltered[prop.Name] = prop.Value.TryGetInt64(out var l) ? l : 0L;
            offsiteBytes = offsiteFiltered.Values.Sum();
            offsiteFileCount = offsiteFiltered.Count;
        }
        else return Error("Credenciais offsite ou offsite_files em falta no comando");

        // Compare
        var onFiltered = FilterByRoot(onsite.Files, onRoot);
        // Onsite keys are made relative to onRoot, so "Daily/x/y.bak" and the offsite "x/y.bak"
        // meet under the same key.
        var diff = CompareMaps(onFiltered, offsiteFiltered);

        return new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["status"] = diff.Status,
            ["message"] = diff.Message,
            ["scanned_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            ["onsite_root"] = onRoot,
            ["offsite_remote"] = offRoot,
            ["onsite_files"] = onFiltered.Count,
            ["onsite_bytes"] = onFiltered.Values.Sum(),
            ["offsite_files"] = offsiteFileCount,
            ["offsite_bytes"] = offsiteBytes,
            ["matched"] = diff.Matched,
            ["missing_count"] = diff.MissingCount,
            ["extra_count"] = diff.ExtraCount,
            ["mismatch_count"] = diff.MismatchCount,
            ["missing_sample"] = diff.MissingSample,
            ["extra_sample"] = diff.ExtraSample,
            ["mismatch_sample"] = diff.MismatchSample,
            ["protocol"] = proto,
            ["host"] = host,
            ["path"] = offRoot,
            ["mode"] = "roots_recursive"
        };
    }

    /// <summary>
    /// Recreates FENVANOR_OFFSITE with the given credentials each call; deleting first keeps
    /// earlier settings from lingering. rclone expects the password in obscured form.
    /// </summary>
    private async Task ConfigureOffsiteRemote(string host, string user, string pass, int port, string proto, CancellationToken ct)
    {
        // The plain password is passed through rclone obscure, and the trimmed stdout becomes the
        // pass value for config create.
        var obscureRes = await _rclone.RunCliAsync(["obscure", pass], ct);
        var obsPass = obscureRes.Stdout.Trim();
        await _rclone.RunCliAsync(["config", "delete", "FENVANOR_OFFSITE"], ct);
        await _rclone.RunCliAsync(["config", "create", "FENVANOR_OFFSITE", proto, $"host={host}", $"user={user}", $"pass={obsPass}", $"port={port}", "--non-interactive"], ct);
    }

    /// <summary>
    /// Makes keys relative to root: "Daily/x/y.bak" becomes "x/y.bak", keys of a listing that is
    /// already relative to the root are kept as they are, and the root entry is dropped.
    /// </summary>
    private static Dictionary<string, long> FilterByRoot(Dictionary<string, long> files, string root)
    {
        var filtered = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var prefix = root.Trim('/') + "/";
        foreach (var kv in files)
        {
            // Backslashes become slashes and leading slashes are removed before matching. The root
            // check compares against root exactly as the caller passed it, which is already
            // trimmed.
            var key = kv.Key.Replace('\\', '/').TrimStart('/');
            if (key.Equals(root, StringComparison.OrdinalIgnoreCase)) continue;
            // If both "Daily/a" and "a" exist, both map to "a", and whichever comes later in the
            // enumeration wins.
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                filtered[key[prefix.Length..]] = kv.Value;
            else
                filtered[key] = kv.Value;
        }
        return filtered;
    }

    private static OffsiteDiff CompareMaps(Dictionary<string, long> onMap, Dictionary<string, long> offMap)
    {
        var missing = new List<string>();
        var extra = new List<string>();
        var mismatch = new List<string>();
        int matched = 0;

        foreach (var kv in onMap)
        {
            // The samples stop at 15 entries each, while the counts below go over the full maps.
            // With 40 missing files, missing_count is 40 but missing_sample holds 15.
            if (!offMap.TryGetValue(kv.Key, out var offSize)) { if (missing.Count < 15) missing.Add(kv.Key); }
            else if (offSize != kv.Value) { if (mismatch.Count < 15) mismatch.Add($"{kv.Key} (onsite={kv.Value} offsite={offSize})"); }
            else matched++;
        }
        foreach (var kv in offMap) if (!onMap.ContainsKey(kv.Key) && extra.Count < 15) extra.Add(kv.Key);

        int missingCount = onMap.Keys.Count(k => !offMap.ContainsKey(k));
        int extraCount = offMap.Keys.Count(k => !onMap.ContainsKey(k));
        int mismatchCount = onMap.Keys.Count(k => offMap.TryGetValue(k, out var v) && v != onMap[k]);

        // Missing or mismatched files make the status "behind" even when extras exist; extras
        // alone give "ahead". For on {a:10,b:5} and off {a:10,b:6,c:1}, mismatch is 1, extra is 1
        // and the status is "behind".
        string status = (missingCount > 0 || mismatchCount > 0) ? "behind" : (extraCount > 0 ? "ahead" : "synced");
        string message = status switch
        {
            "synced" => $"Raizes iguais: {onMap.Count} ficheiros, {matched} matched",
            "behind" => $"Offsite incompleto: em falta {missingCount}, tamanho diferente {mismatchCount}, extra {extraCount}",
            "ahead" => $"Offsite tem ficheiros a mais: {extraCount} extra",
            _ => "Comparacao concluida"
        };

        return new OffsiteDiff(status, message, matched, missingCount, extraCount, mismatchCount, missing, extra, mismatch);
    }

    /// <summary>
    /// Error results carry only ok, status, message and scanned_at, with none of the count fields.
    /// </summary>
    private static Dictionary<string, object?> Error(string message) => new()
    {
        ["ok"] = false,
        ["status"] = "error",
        ["message"] = message,
        ["scanned_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
    };

    private sealed record OffsiteDiff(string Status, string Message, int Matched, int MissingCount, int ExtraCount, int MismatchCount, List<string> MissingSample, List<string> ExtraSample, List<string> MismatchSample);
}
