/*
 * Immutable release description for a channel; Url and Sha256 may be null, and artifacts come as a
 * read-only list.
 */
using LanveDex.Core.Engine;

namespace LanveDex.Core.Api;

public sealed record AgentReleaseInfo(
    string Channel,
    string Version,
    string Filename,
    string? Url,
    string? Sha256,
    IReadOnlyList<AgentReleaseArtifact> Artifacts);
