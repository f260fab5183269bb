/*
 * Immutable result holding a tenant id, an API key and a Reissued flag.
 */
namespace LanveDex.Core.Api;

public sealed record ProvisionResult(string TenantId, string ApiKey, bool Reissued);
