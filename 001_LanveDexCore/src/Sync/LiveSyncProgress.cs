/*
 * Tracks the live state of a running rclone sync and fans it out to listeners.
 * RcloneLiveProgressParser folds each JSON log line into one mutable LiveSyncState, updating
 * totals, the current file, active transfers, the pending and recent file lists, and errors.
 * CompositeSyncProgressSink forwards each call to its sinks in order. The callback sink reports
 * progress synchronously, while the Mission Control sink acts only through the async flush and
 * clear calls, posting progress at most once per three seconds. Sinks receive the same state
 * instance that the parser keeps changing.
 */
using System.IO;
using System.Text.Json;
using LanveDex.Core.Api;
using LanveDex.Core.Config;

namespace LanveDex.Core.Sync;

/// <summary>
/// Sinks are called in array order and the async calls are awaited one at a time, so an exception
/// from one sink prevents the later sinks from being called.
/// </summary>
public sealed class CompositeSyncProgressSink : ISyncProgressSink
{
    private readonly ISyncProgressSink[] _sinks;

    public CompositeSyncProgressSink(params ISyncProgressSink[] sinks) => _sinks = sinks;

    public void OnProgress(LiveSyncState state)
    {
        foreach (var s in _sinks)
            s.OnProgress(state);
    }

    public async Task FlushToMissionControlAsync(TenantConfig config, LiveSyncState state, CancellationToken ct = default)
    {
        foreach (var s in _sinks)
            await s.FlushToMissionControlAsync(config, state, ct).ConfigureAwait(false);
    }

    public async Task ClearMissionControlAsync(TenantConfig config, CancellationToken ct = default)
    {
        foreach (var s in _sinks)
            await s.ClearMissionControlAsync(config, ct).ConfigureAwait(false);
    }
}

/// <summary>Pushes sync progress to Fenvanor dashboard (throttled).</summary>
public sealed class ThrottledMissionControlProgressSink : ISyncProgressSink
{
    /// <summary>
    /// Starting at MinValue lets the first active flush pass the throttle. The timestamp is set
    /// before the API key check and the post, so a skipped or failed post still uses up the
    /// three-second slot.
    /// </summary>
    private DateTime _lastSent = DateTime.MinValue;
    private readonly TimeSpan _interval = TimeSpan.FromSeconds(3);

    public void OnProgress(LiveSyncState state)
    {
        // Mission Control push is async — handled in FlushToMissionControlAsync.
    }

    public async Task FlushToMissionControlAsync(TenantConfig config, LiveSyncState state, CancellationToken ct = default)
    {
        // The flush never posts inactive states; the dashboard is reset only through
        // ClearMissionControlAsync, which has no throttle.
        if (!state.IsActive)
            return;
        if (DateTime.UtcNow - _lastSent < _interval)
            return;
        _lastSent = DateTime.UtcNow;
        if (string.IsNullOrWhiteSpace(config.ApiKey))
            return;
        // Each post builds its own client and disposes it afterwards.
        using var mc = new MissionControlClient(MissionControlClient.ResolveApiBase(), config.ApiKey);
        await mc.PostSyncProgressAsync(config.EmpName ?? "unknown", state, ct).ConfigureAwait(false);
    }

    public async Task ClearMissionControlAsync(TenantConfig config, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(config.ApiKey))
            return;
        using var mc = new MissionControlClient(MissionControlClient.ResolveApiBase(), config.ApiKey);
        await mc.PostSyncProgressIdleAsync(config.EmpName ?? "unknown", ct).ConfigureAwait(false);
    }
}

/// <summary>
/// Runs the callback synchronously for each progress update and does nothing for both Mission
/// Control calls.
/// </summary>
public sealed class CallbackSyncProgressSink : ISyncProgressSink
{
    private readonly Action<LiveSyncState> _callback;

    public CallbackSyncProgressSink(Action<LiveSyncState> callback) => _callback = callback;

    public void OnProgress(LiveSyncState state) => _callback(state);

    public Task FlushToMissionControlAsync(TenantConfig config, LiveSyncState state, CancellationToken ct = default)
        => Task.CompletedTask;

    public Task ClearMissionControlAsync(TenantConfig config, CancellationToken ct = default)
        => Task.CompletedTask;
}

/// <summary>
/// Mutable record of one sync run that ApplyJsonLine updates in place. Counters come straight from
/// rclone's stats, UpdatedAt is local time as "yyyy-MM-dd HH:mm:ss", and the parser does not set
/// the Phase, pair or root fields.
/// </summary>
public sealed class LiveSyncState
{
    public bool IsActive { get; set; }
    public string Phase { get; set; } = "idle";
    public int PairIndex { get; set; }
    public int PairTotal { get; set; }
    public string PairLabel { get; set; } = "";
    public string LocalRoot { get; set; } = "";
    public string CurrentFile { get; set; } = "-";
    public string? CurrentFilePath { get; set; }
    public long CurrentFileBytes { get; set; }
    public long CurrentFileTotal { get; set; }
    public int CurrentFilePct { get; set; }
    public double? CurrentFileEta { get; set; }
    public double CurrentFileSpeed { get; set; }
    public long BytesDone { get; set; }
    public long BytesTotal { get; set; }
    public int FilesDone { get; set; }
    public int FilesTotal { get; set; }
    public int FilesPending { get; set; }
    public int FilesUnchanged { get; set; }
    public int FilesDeleted { get; set; }
    public double SpeedBps { get; set; }
    public double? EtaSeconds { get; set; }
    /// <summary>
    /// Holds rclone object paths still to transfer, with deletions prefixed "[del] ";
    /// PendingDetails is rebuilt from this list after every parsed line.
    /// </summary>
    public List<string> PendingFiles { get; } = new();
    public List<LivePendingDetail> PendingDetails { get; } = new();
    public List<LiveTransferRow> ActiveTransfers { get; } = new();
    public List<LiveRecentFile> RecentFiles { get; } = new();
    public List<string> Errors { get; } = new();
    /// <summary>
    /// Sizes keyed case-insensitively by rclone object path, so pending entries can show sizes
    /// learned from earlier lines.
    /// </summary>
    public Dictionary<string, long> FileSizes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string UpdatedAt { get; set; } = "";

    /// <summary>
    /// MemberwiseClone copies the scalar properties, but the clone shares every list and the
    /// dictionary with the original, so later parser changes show through it.
    /// </summary>
    public LiveSyncState CloneShallow() => (LiveSyncState)MemberwiseClone();
}

public sealed class LivePendingDetail
{
    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    public long Size { get; init; }
    public bool IsDelete { get; init; }
}

public sealed class LiveTransferRow
{
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    public long Bytes { get; init; }
    public long Size { get; init; }
    public int Percentage { get; init; }
    public double? Eta { get; init; }
    public double Speed { get; init; }
}

public sealed class LiveRecentFile
{
    public string File { get; init; } = "";
    public string Path { get; init; } = "";
    public long Size { get; init; }
    public string Status { get; init; } = "";
    public string Time { get; init; } = "";
}

public static class RcloneLiveProgressParser
{
    /// <summary>
    /// Lines not starting with '{' are skipped. A parse or type error drops the rest of the line
    /// silently, so fields updated before the error keep their new values.
    /// </summary>
    public static void ApplyJsonLine(string line, LiveSyncState state)
    {
        if (string.IsNullOrWhiteSpace(line) || !line.StartsWith('{'))
            return;
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            var msg = root.TryGetProperty("msg", out var msgEl) ? msgEl.GetString() ?? "" : "";
            var objectPath = root.TryGetProperty("object", out var objEl) ? objEl.GetString() ?? "" : "";
            var level = root.TryGetProperty("level", out var lvlEl) ? lvlEl.GetString() ?? "" : "";

            // totalBytes and totalTransfers overwrite only when positive, so a later zero keeps
            // the last known total; bytes, transfers and speed always overwrite.
            if (root.TryGetProperty("stats", out var stats))
            {
                if (stats.TryGetProperty("bytes", out var b))
                    state.BytesDone = b.GetInt64();
                if (stats.TryGetProperty("totalBytes", out var tb) && tb.GetInt64() > 0)
                    state.BytesTotal = tb.GetInt64();
                if (stats.TryGetProperty("transfers", out var tr))
                    state.FilesDone = tr.GetInt32();
                if (stats.TryGetProperty("totalTransfers", out var tt) && tt.GetInt32() > 0)
                    state.FilesTotal = tt.GetInt32();
                if (stats.TryGetProperty("speed", out var sp))
                    state.SpeedBps = sp.GetDouble();
                // rclone sends a null eta while it is unknown.
                if (stats.TryGetProperty("eta", out var eta))
                    state.EtaSeconds = eta.ValueKind == JsonValueKind.Number ? eta.GetDouble() : null;

                if (stats.TryGetProperty("transferring", out var transferring))
                    ApplyTransferring(state, transferring);
            }

            // Any line naming an object with a size records that size in FileSizes, which
            // RefreshPendingDetails reads for the pending list.
            if (!string.IsNullOrEmpty(objectPath) && root.TryGetProperty("size", out var sz))
                state.FileSizes[objectPath] = sz.GetInt64();

            if (!string.IsNullOrEmpty(objectPath))
            {
                var name = Path.GetFileName(objectPath.Replace('/', Path.DirectorySeparatorChar));
                // Only the first matching branch applies. The first two branches build the pending
                // list, keying deletions with a "[del] " prefix that RefreshPendingDetails later
                // splits off; the real-run branches below exclude messages containing "dry run".
                if (msg.Contains("Need to transfer", StringComparison.OrdinalIgnoreCase))
                {
                    if (!state.PendingFiles.Contains(objectPath))
                        state.PendingFiles.Add(objectPath);
                }
                else if (msg.Contains("Deleted (dry run)", StringComparison.OrdinalIgnoreCase))
                {
                    var key = "[del] " + objectPath;
                    if (!state.PendingFiles.Contains(key))
                        state.PendingFiles.Add(key);
                }
                else if (msg.Contains("Copied", StringComparison.OrdinalIgnoreCase) &&
                         !msg.Contains("dry run", StringComparison.OrdinalIgnoreCase))
                {
                    // A finished copy marks the file 100% done and goes to the front of
                    // RecentFiles, which is capped at 40 with the oldest entries dropped. The file
                    // is then removed from the pending list.
                    state.CurrentFile = name;
                    state.CurrentFilePath = objectPath;
                    state.CurrentFilePct = 100;
                    if (root.TryGetProperty("size", out var fsz))
                    {
                        state.CurrentFileBytes = fsz.GetInt64();
                        state.CurrentFileTotal = fsz.GetInt64();
                    }

                    state.RecentFiles.Insert(0, new LiveRecentFile
                    {
                        File = name,
                        Path = objectPath,
                        Status = "Transferred",
                        Time = DateTime.Now.ToString("HH:mm:ss"),
                        Size = root.TryGetProperty("size", out var snz) ? snz.GetInt64() : 0
                    });
                    while (state.RecentFiles.Count > 40)
                        state.RecentFiles.RemoveAt(state.RecentFiles.Count - 1);
                    state.PendingFiles.Remove(objectPath);
                }
                else if (msg.Contains("Deleted", StringComparison.OrdinalIgnoreCase) &&
                         !msg.Contains("dry run", StringComparison.OrdinalIgnoreCase))
                {
                    // A real deletion counts toward FilesDeleted and is logged in RecentFiles with
                    // no size.
                    state.FilesDeleted++;
                    state.RecentFiles.Insert(0, new LiveRecentFile
                    {
                        File = name,
                        Path = objectPath,
                        Status = "Deleted",
                        Time = DateTime.Now.ToString("HH:mm:ss")
                    });
                    while (state.RecentFiles.Count > 40)
                        state.RecentFiles.RemoveAt(state.RecentFiles.Count - 1);
                }
                else if (msg.Contains("unchanged", StringComparison.OrdinalIgnoreCase) ||
                         msg.Contains("Skipped copy as unchanged", StringComparison.OrdinalIgnoreCase))
                {
                    state.FilesUnchanged++;
                }
                else if (msg.Contains("Copying", StringComparison.OrdinalIgnoreCase) ||
                         msg.Contains("Transferring", StringComparison.OrdinalIgnoreCase))
                {
                    // This only moves the current-file label; the byte and percentage figures for
                    // that file come from the stats transferring array.
                    if (!msg.Contains("dry run", StringComparison.OrdinalIgnoreCase))
                    {
                        state.CurrentFile = name;
                        state.CurrentFilePath = objectPath;
                    }
                }
            }

            // Error, critical and fatal lines are kept as "object : msg" text. A repeat of the
            // immediately preceding error is skipped, and only the newest 10 are kept.
            if (level.Equals("error", StringComparison.OrdinalIgnoreCase)
                || level.Equals("critical", StringComparison.OrdinalIgnoreCase)
                || level.Equals("fatal", StringComparison.OrdinalIgnoreCase))
            {
                var err = !string.IsNullOrEmpty(objectPath) ? objectPath + " : " + msg : msg;
                if (!string.IsNullOrEmpty(err) && (state.Errors.Count == 0 || state.Errors[^1] != err))
                {
                    state.Errors.Add(err);
                    while (state.Errors.Count > 10)
                        state.Errors.RemoveAt(0);
                }
            }

            // rclone's totals take precedence: with FilesTotal 12 and FilesDone 5, FilesPending is
            // 7. Without a total, the size of the pending list serves as both the pending and the
            // total count.
            if (state.FilesTotal > 0)
                state.FilesPending = Math.Max(0, state.FilesTotal - state.FilesDone);
            else if (state.PendingFiles.Count > 0)
            {
                state.FilesPending = state.PendingFiles.Count;
                if (state.FilesTotal == 0)
                    state.FilesTotal = state.PendingFiles.Count;
            }

            RefreshPendingDetails(state);
            state.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
        catch
        {
            // ignore malformed lines
        }
    }

    /// <summary>
    /// Rebuilds ActiveTransfers from rclone's transferring array, skipping unnamed entries, and
    /// picks one transfer to show as the current file. An unfinished transfer with the most bytes
    /// remaining wins over finished ones; the first finished row is used only while no unfinished
    /// row has been seen.
    /// </summary>
    private static void ApplyTransferring(LiveSyncState state, JsonElement transferring)
    {
        state.ActiveTransfers.Clear();
        LiveTransferRow? primary = null;
        foreach (var item in transferring.EnumerateArray())
        {
            var name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
            if (string.IsNullOrEmpty(name))
                continue;
            var size = item.TryGetProperty("size", out var sz) ? sz.GetInt64() : 0;
            var bytes = item.TryGetProperty("bytes", out var bv) ? bv.GetInt64() : 0;
            // rclone's own percentage is used when present. Otherwise it is derived from bytes and
            // size, so 300 of 1200 bytes gives 25, and a missing or zero size gives 0.
            var pct = item.TryGetProperty("percentage", out var pv)
                ? (int)Math.Round(pv.GetDouble())
                : size > 0 ? (int)Math.Round(100.0 * bytes / size) : 0;
            var eta = item.TryGetProperty("eta", out var ev) && ev.ValueKind == JsonValueKind.Number ? ev.GetDouble() : (double?)null;
            var speed = item.TryGetProperty("speed", out var spv) ? spv.GetDouble() : 0;
            var row = new LiveTransferRow
            {
                Name = Path.GetFileName(name.Replace('/', Path.DirectorySeparatorChar)),
                Path = name,
                Bytes = bytes,
                Size = size,
                Percentage = pct,
                Eta = eta,
                Speed = speed
            };
            state.ActiveTransfers.Add(row);
            if (size > 0)
                state.FileSizes[name] = size;

            if (pct < 100)
            {
                var remaining = Math.Max(0, size - bytes);
                // Example: unfinished rows with 500 and then 800 bytes left make the second row
                // primary; when remaining bytes are equal, the earlier row stays.
                var primaryRemaining = primary == null ? -1 : Math.Max(0, primary.Size - primary.Bytes);
                if (primary == null || primary.Percentage >= 100 || remaining > primaryRemaining)
                    primary = row;
            }
            else if (primary == null)
                primary = row;
        }

        // With an empty or all-unnamed array, the previous current-file values stay unchanged.
        if (primary != null)
        {
            state.CurrentFile = primary.Name;
            state.CurrentFilePath = primary.Path;
            state.CurrentFileBytes = primary.Bytes;
            state.CurrentFileTotal = primary.Size;
            state.CurrentFilePct = primary.Percentage;
            state.CurrentFileEta = primary.Eta;
            state.CurrentFileSpeed = primary.Speed;
        }
    }

    /// <summary>
    /// Rebuilds PendingDetails from PendingFiles, stripping the six-character "[del] " prefix and
    /// taking the size from FileSizes, or 0 when unknown. For example, "[del] a/b.txt" becomes path
    /// "a/b.txt", name "b.txt", IsDelete true.
    /// </summary>
    private static void RefreshPendingDetails(LiveSyncState state)
    {
        state.PendingDetails.Clear();
        foreach (var key in state.PendingFiles)
        {
            var isDel = key.StartsWith("[del] ", StringComparison.Ordinal);
            var path = isDel ? key[6..] : key;
            state.FileSizes.TryGetValue(path, out var size);
            state.PendingDetails.Add(new LivePendingDetail
            {
                Path = path,
                Name = Path.GetFileName(path.Replace('/', Path.DirectorySeparatorChar)),
                Size = size,
                IsDelete = isDel
            });
        }
    }
}
