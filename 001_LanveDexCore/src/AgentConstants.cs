/*
 * Compile-time constants for the agent version and default API base; referencing assemblies embed
 * these values when compiled.
 */
namespace LanveDex.Core;

public static class AgentConstants
{
    public const string Version = "4.0.9";
    public const string DefaultApiBase = "https://backups.example";
}
