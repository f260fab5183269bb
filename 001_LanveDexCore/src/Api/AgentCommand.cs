/*
 * Immutable records: a heartbeat response holds a read-only list of commands, each with an
 * optional raw JSON payload.
 */
using System.Text.Json;

namespace LanveDex.Core.Api;

public sealed record AgentCommand(int Id, string Type, JsonElement? Payload);

public sealed record HeartbeatResponse(IReadOnlyList<AgentCommand> Commands);
