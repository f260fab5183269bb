/*
 * Compares version strings numerically by major, minor and patch, so IsNewer tells whether a
 * candidate outranks the current version.
 */
namespace LanveDex.Core;

public static class AgentVersion
{
    public static string Current => AgentConstants.Version;

    public static int Compare(string a, string b)
    {
        var pa = Parse(a);
        var pb = Parse(b);
        var c = pa.major.CompareTo(pb.major);
        if (c != 0) return c;
        c = pa.minor.CompareTo(pb.minor);
        if (c != 0) return c;
        return pa.patch.CompareTo(pb.patch);
    }

    public static bool IsNewer(string candidate, string current)
        => Compare(candidate, current) > 0;

    private static (int major, int minor, int patch) Parse(string? ver)
    {
        if (string.IsNullOrWhiteSpace(ver)) return (0, 0, 0);
        // Only the first three digit runs count, whatever separates them, and missing parts become
        // zero: "v1.10" parses to (1, 10, 0), which outranks "1.9.5".
        var parts = System.Text.RegularExpressions.Regex.Matches(ver, @"\d+")
            .Select(m => int.Parse(m.Value))
            .Take(3)
            .ToList();
        while (parts.Count < 3)
            parts.Add(0);
        return (parts[0], parts[1], parts[2]);
    }
}
