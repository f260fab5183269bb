using LanveDex.Core.Sync;

namespace LanveDex.Core.Config;

/// <summary>Perfil multi-tenant (pasta do tenant com File.ini).</summary>
public sealed class TenantConfig
{
    public required string TenantDir { get; init; }
    /// <summary>Uma entrada = File.ini (Origem/Destino). Várias = folders.ini (Local1/Remote1, …).</summary>
    public List<FolderPair> Pairs { get; init; } = new();
    public string? EmpName { get; init; }
    public string? NasIp { get; init; }
    public string? Username { get; init; }
    /// <summary>Plaintext ou formato cifrado (ver FtpPassword).</summary>
    public string? PasswordProtected { get; init; }
    public string? ApiKey { get; init; }
    public int FtpPort { get; init; } = 21;
    public int HeartbeatHours { get; init; } = AgentScheduleSettings.DefaultHeartbeatHours;
    public string? SyncAt { get; init; }
    public SyncProtectionSettings Protection { get; init; } = new();
}

public sealed class FolderPair
{
    /// <summary>
    /// Defaults to false when not set; the loaders set it explicitly.
    /// </summary>
    public bool Enabled { get; init; }
    public required string Local { get; init; }
    public required string Remote { get; init; }
}
