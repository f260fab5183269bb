/*
 * Talks to the Mission Control dashboard over HTTP for the agent: provisioning, ping and key
 * checks, heartbeats that return pending commands, command results, sync reports and progress,
 * inventory updates and release lookup. Static methods build their own short-lived HttpClient from
 * ResolveApiBase and send no API key. Instance methods share one client, built in the constructor,
 * that carries the key in an X-API-KEY header and has a 30-second timeout. Heartbeat,
 * command-result and inventory calls throw on a non-success status. Other calls turn failures into
 * false, null or silence through IsFailedCall. LiveSyncStateMapper flattens sync state into the
 * progress payload.
 */
using System.Net.Http.Json;
using System.Text.Json;
using LanveDex.Core.Engine;
using LanveDex.Core.Sync;

namespace LanveDex.Core.Api;

public sealed class MissionControlClient : IDisposable
{
    /// <summary>
    /// Shared by every instance call except PostSyncReportAsync, and released by Dispose; it holds
    /// the key header and the 30-second timeout.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Kept so PostSyncReportAsync can put the same X-API-KEY header on its separate client.
    /// </summary>
    private readonly string _apiKey;

    public MissionControlClient(string apiBase, string apiKey)
    {
        _apiKey = apiKey;
        _http = new HttpClient { BaseAddress = new Uri(apiBase.TrimEnd('/') + "/") };
        _http.DefaultRequestHeaders.Add("X-API-KEY", apiKey);
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    public static string ResolveApiBase()
    {
        var env = Environment.GetEnvironmentVariable("FENVANOR_API_BASE");
        // An unset variable falls back to the default base; a set value loses its trailing slashes
        // because callers append "/" themselves.
        return env?.TrimEnd('/') ?? AgentConstants.DefaultApiBase;
    }

    /// <summary>
    /// A dashboard that can't be reached, or whose Timeout ends the call, is a failed call; a
    /// cancellation by the caller still ends the run.
    /// </summary>
    internal static bool IsFailedCall(Exception ex, CancellationToken ct) =>
        ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested);

    /// <summary>Instalação — POST /api/agents/provision.</summary>
    public static async Task<ProvisionResult> ProvisionAgentAsync(
        string tenantId,
        string adminPassword,
        string installDir,
        CancellationToken ct = default)
    {
        // The tenant id is trimmed of surrounding whitespace; machine and user names tell the
        // dashboard which host and account installed the agent.
        var body = new
        {
            tenant_id = tenantId.Trim(),
            admin_password = adminPassword,
            server = Environment.MachineName,
            user = Environment.UserName,
            agent_version = AgentVersion.Current,
            install_path = installDir,
        };

        // A throwaway client with no X-API-KEY header, since this call is what yields the key.
        using var http = new HttpClient { BaseAddress = new Uri(ResolveApiBase() + "/"), Timeout = TimeSpan.FromSeconds(30) };
        var resp = await http.PostAsJsonAsync("api/agents/provision", body, ct);
        var content = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            // Used when the error body is not JSON or has no "error" string, since the parse
            // failure is swallowed below.
            var msg = "Provisionamento falhou";
            try
            {
                using var err = JsonDocument.Parse(content);
                if (err.RootElement.TryGetProperty("error", out var e))
                    msg = e.GetString() ?? msg;
            }
            catch { /* keep default message */ }

            throw new InvalidOperationException(msg);
        }

        using var doc = JsonDocument.Parse(content);
        var root = doc.RootElement;
        // GetProperty throws KeyNotFoundException when "api_key" is absent; the ?? branch only
        // covers an explicit JSON null.
        var apiKey = root.GetProperty("api_key").GetString()
            ?? throw new InvalidOperationException("Resposta sem api_key");
        // A null "tenant_id" falls back to the id the caller passed, untrimmed.
        var tid = root.GetProperty("tenant_id").GetString() ?? tenantId;
        // "reissued" is optional and counts as false when missing.
        var reissued = root.TryGetProperty("reissued", out var r) && r.GetBoolean();
        return new ProvisionResult(tid, apiKey, reissued);
    }

    /// <summary>False when Mission Control answers with an error or can't be reached.</summary>
    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        try
        {
            // Any non-success status gives false; a cancellation by the caller still propagates.
            var r = await _http.GetAsync("api/ping", ct);
            return r.IsSuccessStatusCode;
        }
        catch (Exception ex) when (IsFailedCall(ex, ct))
        {
            return false;
        }
    }

    public async Task<bool> VerifyAsync(CancellationToken ct = default)
    {
        // A refused key (a non-success status) or an unreachable dashboard returns false; only an
        // explicit "ok": true counts as verified.
        try
        {
            var r = await _http.GetFromJsonAsync<JsonElement>("api/agents/verify", ct);
            return r.TryGetProperty("ok", out var ok) && ok.GetBoolean();
        }
        catch (Exception ex) when (IsFailedCall(ex, ct))
        {
            return false;
        }
    }

    /// <summary>
    /// Throws on a non-success status, and network failures are not caught here, so the caller
    /// decides how a missed heartbeat is handled.
    /// </summary>
    public async Task<HeartbeatResponse> PostHeartbeatAsync(string serverIdentity, object? health, CancellationToken ct = default)
    {
        var payload = new
        {
            server = serverIdentity,
            agent_version = AgentVersion.Current,
            health,
        };

        var response = await _http.PostAsJsonAsync("api/heartbeat", payload, ct);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var commands = new List<AgentCommand>();
        if (json.TryGetProperty("commands", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                // Commands without a positive id or a non-empty type are dropped, so
                // {"id":0,"type":"x"} is skipped; GetInt32 throws if "id" is not an integer.
                var id = item.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
                var type = item.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : null;
                var hasPayload = item.TryGetProperty("payload", out var payloadEl);
                // The payload stays a raw JsonElement for the command handler to parse; it is null
                // when the property is absent.
                JsonElement? cmdPayload = hasPayload ? payloadEl : null;
                if (id > 0 && !string.IsNullOrEmpty(type))
                    commands.Add(new AgentCommand(id, type, cmdPayload));
            }
        }

        return new HeartbeatResponse(commands);
    }

    public async Task<bool> PostSyncReportAsync(object payload, CancellationToken ct = default)
    {
        // JsonContent serializes the payload when the request is sent, not here.
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/sync-report")
        {
            Content = JsonContent.Create(payload),
        };
        // Sync reports may be large, so this request gets its own client with a ten-minute window
        // instead of the 30-second Timeout of the other calls.
        using var http = new HttpClient { BaseAddress = _http.BaseAddress, Timeout = TimeSpan.FromMinutes(10) };
        // The new client has none of the shared client's default headers, so the key is added
        // again.
        http.DefaultRequestHeaders.Add("X-API-KEY", _apiKey);
        // Unreachable or timed out counts as not sent, so the caller keeps the report pending.
        try
        {
            // Returns true only for a success status; a non-success answer gives false like an
            // unreachable server.
            var res = await http.SendAsync(req, ct);
            return res.IsSuccessStatusCode;
        }
        catch (Exception ex) when (IsFailedCall(ex, ct))
        {
            return false;
        }
    }

    public async Task PostCommandResultAsync(
        string server,
        int commandId,
        bool ok,
        object? result,
        CancellationToken ct = default)
    {
        var body = new
        {
            server,
            command_id = commandId,
            ok,
            result,
        };

        // Throws on a non-success status, so a result the dashboard refused is not silently lost.
        var response = await _http.PostAsJsonAsync("api/agent/command-result", body, ct);
        response.EnsureSuccessStatusCode();
    }

    public async Task PostSyncProgressAsync(string server, LiveSyncState state, CancellationToken ct = default)
    {
        // Converts the state to the capped, snake_case shape the dashboard reads.
        var data = LiveSyncStateMapper.ToApiPayload(state);
        var body = new
        {
            server,
            agent_version = AgentVersion.Current,
            data,
        };

        await PostProgressQuietlyAsync(body, ct);
    }

    public async Task PostSyncProgressIdleAsync(string server, CancellationToken ct = default)
    {
        // Same envelope as PostSyncProgressAsync, but data carries only the phase, an inactive
        // flag and a timestamp.
        var body = new
        {
            server,
            agent_version = AgentVersion.Current,
            data = new
            {
                phase = "idle",
                is_active = false,
                updated_at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            },
        };

        await PostProgressQuietlyAsync(body, ct);
    }

    /// <summary>
    /// Neither the response status nor an unreachable server is reported, so progress updates never
    /// throw.
    /// </summary>
    private async Task PostProgressQuietlyAsync(object body, CancellationToken ct)
    {
        // The returned response is ignored, so an error status from the dashboard is not noticed.
        try { await _http.PostAsJsonAsync("api/sync-progress", body, ct); }
        catch (Exception ex) when (IsFailedCall(ex, ct)) { }
    }

    /// <summary>
    /// Sends only the offsite comparison; the other overload sends arbitrary fields.
    /// </summary>
    public async Task PostInventoryUpdateAsync(string server, object offsiteCompare, CancellationToken ct = default)
    {
        var payload = new
        {
            server,
            offsite_compare = offsiteCompare,
        };

        var response = await _http.PostAsJsonAsync("api/inventory-update", payload, ct);
        response.EnsureSuccessStatusCode();
    }

    public async Task PostInventoryUpdateAsync(
        string server,
        Dictionary<string, object?> fields,
        CancellationToken ct = default)
    {
        // Writes into the caller's dictionary, adding or overwriting its "server" entry.
        fields["server"] = server;
        var response = await _http.PostAsJsonAsync("api/inventory-update", fields, ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Canal da Liberação de atualização no painel; null se não houver release pronta.</summary>
    public static async Task<AgentReleaseInfo?> FetchReleaseInfoAsync(
        string channel = "beta",
        CancellationToken ct = default)
    {
        // Shorter 15-second timeout and no API key, as in ProvisionAgentAsync.
        using var http = new HttpClient
        {
            BaseAddress = new Uri(ResolveApiBase() + "/"),
            Timeout = TimeSpan.FromSeconds(15),
        };

        // The channel is escaped so values with spaces or '&' keep the query string intact.
        var path = "api/agents/release-info?channel=" + Uri.EscapeDataString(channel);
        HttpResponseMessage response;
        // The response is kept outside the try, so a failed status is checked separately below.
        try { response = await http.GetAsync(path, ct); }
        catch (Exception ex) when (IsFailedCall(ex, ct)) { return null; }
        // Any non-success status or an unreachable dashboard, like "ready" missing or false, means
        // no release is available.
        if (!response.IsSuccessStatusCode)
            return null;

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        if (!json.TryGetProperty("ready", out var ready) || !ready.GetBoolean())
            return null;

        // "channel", "version" and "filename" are required: GetProperty throws if any is missing,
        // though a JSON null falls back.
        var ch = json.GetProperty("channel").GetString() ?? channel;
        var version = json.GetProperty("version").GetString() ?? "";
        string? manifestDotnet = json.TryGetProperty("dotnet_version", out var dnv)
            ? dnv.GetString()
            : null;
        var filename = json.GetProperty("filename").GetString() ?? "";
        // "url" and "sha256" are optional and stay null when absent.
        var url = json.TryGetProperty("url", out var u) ? u.GetString() : null;
        var sha = json.TryGetProperty("sha256", out var s) ? s.GetString() : null;

        var artifacts = new List<AgentReleaseArtifact>();
        if (json.TryGetProperty("artifacts", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                var fn = item.TryGetProperty("filename", out var a) ? a.GetString() : null;
                var ul = item.TryGetProperty("url", out var b) ? b.GetString() : null;
                var sh = item.TryGetProperty("sha256", out var c) ? c.GetString() : null;
                // Artifacts without a filename or URL are skipped; a missing sha256 is kept as
                // null.
                if (!string.IsNullOrWhiteSpace(fn) && !string.IsNullOrWhiteSpace(ul))
                    artifacts.Add(new AgentReleaseArtifact(fn, ul, sh));
            }
        }

        // Com artefactos, a versão anunciada passa a ser dotnet_version.
        if (artifacts.Count > 0 && !string.IsNullOrWhiteSpace(manifestDotnet))
            version = manifestDotnet;

        // With artifacts and a non-blank dotnet_version, version now holds that value instead of
        // the top-level "version".
        return new AgentReleaseInfo(ch, version, filename, url, sha, artifacts);
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>Mapeia LiveSyncState → data JSON do painel.</summary>
public static class LiveSyncStateMapper
{
    /// <summary>
    /// Lists are capped: 30 pending files and details, 8 active transfers, 20 recent files and 5
    /// errors, so the payload stays bounded however long the queues grow.
    /// </summary>
    public static object ToApiPayload(LiveSyncState s) => new
    {
        phase = s.Phase,
        is_active = s.IsActive,
        pair_index = s.PairIndex,
        pair_total = s.PairTotal,
        pair_label = s.PairLabel,
        current_file = s.CurrentFile,
        current_path = s.CurrentFilePath,
        current_file_bytes = s.CurrentFileBytes,
        current_file_total = s.CurrentFileTotal,
        current_file_pct = s.CurrentFilePct,
        current_file_eta = s.CurrentFileEta,
        current_file_speed = s.CurrentFileSpeed,
        bytes_done = s.BytesDone,
        bytes_total = s.BytesTotal,
        files_done = s.FilesDone,
        files_total = s.FilesTotal,
        files_pending = s.FilesPending,
        files_unchanged = s.FilesUnchanged,
        files_deleted = s.FilesDeleted,
        speed_bps = s.SpeedBps,
        eta_seconds = s.EtaSeconds,
        pending_files = s.PendingFiles.Take(30).ToList(),
        pending_details = s.PendingDetails.Take(30).Select(p => new { path = p.Path, name = p.Name, size = p.Size, is_delete = p.IsDelete }).ToList(),
        active_transfers = s.ActiveTransfers.Take(8).Select(t => new { name = t.Name, path = t.Path, bytes = t.Bytes, size = t.Size, pct = t.Percentage, eta = t.Eta, speed = t.Speed }).ToList(),
        recent_files = s.RecentFiles.Take(20).Select(r => new { file = r.File, path = r.Path, status = r.Status, time = r.Time, size = r.Size }).ToList(),
        errors = s.Errors.Take(5).ToList(),
        updated_at = s.UpdatedAt,
    };
}
