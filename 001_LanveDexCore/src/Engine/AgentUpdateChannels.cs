/*
 * Reads the update channel and the silent auto-apply switch from environment variables.
 */
using System;

namespace LanveDex.Core.Engine;

public static class AgentUpdateChannels
{
    public static string Resolve()
    {
        var env = Environment.GetEnvironmentVariable("FENVANOR_UPDATE_CHANNEL");
        if (!string.IsNullOrWhiteSpace(env))
        {
            // The value is trimmed and lowercased, so " Beta " gives "beta"; any other value, such
            // as "dev", falls back to "stable".
            var c = env.Trim().ToLowerInvariant();
            if (c is "stable" or "beta")
                return c;
        }

        return "stable";
    }

    /// <summary>
    /// Read again on each access; only "1" or "true" in any case count, with no trimming.
    /// </summary>
    public static bool SilentTrayAutoApply =>
        string.Equals(Environment.GetEnvironmentVariable("FENVANOR_AUTO_UPDATE"), "1", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Environment.GetEnvironmentVariable("FENVANOR_AUTO_UPDATE"), "true", StringComparison.OrdinalIgnoreCase);
}
