/*
 * Loads and saves the offsite target kept in offsite.ini in the tenant folder. Load maps keys to
 * OffsiteSettings and uses port 873 and protocol rsync when the file or a value is absent. Save
 * rewrites the whole file from a settings object. It keeps the stored protected password unless a
 * new plain one is given.
 */
using System.Text;
using LanveDex.Core.Security;

namespace LanveDex.Core.Config;

public sealed class OffsiteSettings
{
    public string OnsiteRoot { get; init; } = "";
    public string Path { get; init; } = "";
    public string Host { get; init; } = "";
    public string User { get; init; } = "";
    /// <summary>Armazenado cifrado pelo agente.</summary>
    public string? PasswordProtected { get; init; }
    /// <summary>
    /// Decrypts on each read by wrapping the stored value in a throwaway TenantConfig for
    /// FtpPassword.TryGetPlain. Returns null when nothing is stored.
    /// </summary>
    public string? PlainPassword
    {
        get
        {
            if (string.IsNullOrWhiteSpace(PasswordProtected))
                return null;
            return FtpPassword.TryGetPlain(new TenantConfig { TenantDir = "", PasswordProtected = PasswordProtected }).Plain;
        }
    }

    public int Port { get; init; } = 873;
    public string Protocol { get; init; } = "rsync";
}

public static class OffsiteConfigStore
{
    public static OffsiteSettings Load(string tenantDir)
    {
        var path = Path.Combine(tenantDir, "offsite.ini");
        // A missing file yields all defaults rather than an error.
        if (!File.Exists(path))
            return new OffsiteSettings();

        var map = ParseIni(path);
        return new OffsiteSettings
        {
            OnsiteRoot = Get(map, "OnsiteRoot") ?? Get(map, "onsite_root") ?? "",
            Path = Get(map, "Path") ?? Get(map, "path") ?? "",
            Host = Get(map, "Host") ?? Get(map, "host") ?? "",
            User = Get(map, "User") ?? Get(map, "user") ?? "",
            PasswordProtected = Get(map, "Password") ?? Get(map, "password"),
            Port = int.TryParse(Get(map, "Port") ?? Get(map, "port"), out var p) ? p : 873,
            Protocol = (Get(map, "Protocol") ?? Get(map, "protocol") ?? "rsync")
        };
    }

    public static void Save(string tenantDir, OffsiteSettings s, string? newPasswordPlain)
    {
        var path = Path.Combine(tenantDir, "offsite.ini");
        var protectedPwd = s.PasswordProtected;
        if (!string.IsNullOrWhiteSpace(newPasswordPlain))
            protectedPwd = FtpPassword.ProtectForCurrentUser(newPasswordPlain);

        // Protocol is lowercased on save, so RSYNC is written as rsync. A blank protected password
        // produces an empty Password= line.
        var lines = new[]
        {
            "; Fenvanor offsite (FenvanorSync parity)",
            "OnsiteRoot=" + s.OnsiteRoot.Trim(),
            "Path=" + s.Path.Trim(),
            "Host=" + s.Host.Trim(),
            "User=" + s.User.Trim(),
            $"Port={s.Port}",
            "Protocol=" + s.Protocol.Trim().ToLowerInvariant(),
            string.IsNullOrWhiteSpace(protectedPwd) ? "Password=" : "Password=" + protectedPwd
        };
        File.WriteAllLines(path, lines, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    private static Dictionary<string, string?> ParseIni(string path)
    {
        var d = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in File.ReadAllLines(path))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
                continue;
            // Each line is split at the first =. Lines without an = or with an empty key are
            // skipped, and the last of any repeated keys wins.
            var i = line.IndexOf('=');
            if (i <= 0)
                continue;
            d[line[..i].Trim()] = line[(i + 1)..].Trim();
        }
        return d;
    }

    private static string? Get(Dictionary<string, string?> ini, string key) =>
        ini.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;
}
