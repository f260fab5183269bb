/*
 * Writes settings edited in the tray UI back to File.ini and folders.ini. Each File.ini writer
 * reads all lines, rewrites or appends single key=value lines through SetLine, and writes the file
 * back as UTF-8 without BOM, so comments and unknown keys survive. The UI sets a one-shot sync
 * flag, and TryConsumeSyncForceOnce reads and clears it. SaveFolderPairs mirrors the first pair
 * into the Origem/Destino keys of File.ini.
 */
using System.Text;
using System.Text.RegularExpressions;
using LanveDex.Core.Security;

namespace LanveDex.Core.Config;

/// <summary>Persistência de File.ini para a UI tray.</summary>
public static class IniConfigStore
{
    public static void SaveConnection(
        string tenantDir,
        string empName,
        string nasIp,
        string username,
        string? newPasswordPlain,
        string apiKey,
        int ftpPort = 21)
    {
        var iniPath = Path.Combine(tenantDir, "File.ini");
        // These writers throw when File.ini is missing; they never create it.
        if (!File.Exists(iniPath))
            throw new FileNotFoundException("File.ini not found", iniPath);

        var lines = File.ReadAllLines(iniPath).ToList();
        SetLine(lines, "Emp_Name", empName);
        SetLine(lines, "NAS_IP", nasIp);
        SetLine(lines, "Username", username);
        // The port is always stored as PortNumber, the key that IniConfigLoader prefers over Port.
        SetLine(lines, "PortNumber", ftpPort.ToString());
        // A blank API key or password leaves the stored value untouched, so the UI can save
        // without re-entering secrets.
        if (!string.IsNullOrWhiteSpace(apiKey))
            SetLine(lines, "API_Key", apiKey.Trim());

        if (!string.IsNullOrWhiteSpace(newPasswordPlain))
            SetLine(lines, "Password", FtpPassword.ProtectForAgentStorage(newPasswordPlain));

        File.WriteAllLines(iniPath, lines, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    public static void SaveSchedule(string tenantDir, int heartbeatHours, string? syncAt)
    {
        var iniPath = Path.Combine(tenantDir, "File.ini");
        if (!File.Exists(iniPath))
            throw new FileNotFoundException("File.ini not found", iniPath);

        var lines = File.ReadAllLines(iniPath).ToList();
        // Hours are kept within 1–24, so 0 becomes 1 and 48 becomes 24. The clamped value is also
        // what AgentScheduleSettings.Parse receives.
        var hb = Math.Clamp(heartbeatHours, 1, 24);
        SetLine(lines, "HeartbeatHours", hb.ToString());
        var sched = AgentScheduleSettings.Parse(hb, syncAt);
        // SyncAt is written as the parsed schedule's SyncAtDisplay, not as the raw input.
        SetLine(lines, "SyncAt", sched.SyncAtDisplay);
        File.WriteAllLines(iniPath, lines, new UTF8Encoding(false));
    }

    /// <summary>Apenas actualiza Password= (entrada já cifrada, ex.: DPAPI local).</summary>
    public static void SavePasswordProtected(string tenantDir, string protectedValue)
    {
        var iniPath = Path.Combine(tenantDir, "File.ini");
        if (!File.Exists(iniPath))
            throw new FileNotFoundException("File.ini not found", iniPath);

        var lines = File.ReadAllLines(iniPath).ToList();
        SetLine(lines, "Password", protectedValue);
        File.WriteAllLines(iniPath, lines, new UTF8Encoding(false));
    }

    /// <summary>Marca um sync global único (consumido por TryConsumeSyncForceOnce).</summary>
    public static void SetSyncForceOnce(string tenantDir, bool enabled)
    {
        var iniPath = Path.Combine(tenantDir, "File.ini");
        if (!File.Exists(iniPath))
            throw new FileNotFoundException("File.ini not found", iniPath);

        var lines = File.ReadAllLines(iniPath).ToList();
        SetLine(lines, "SyncForceOnce", enabled ? "1" : "0");
        File.WriteAllLines(iniPath, lines, new UTF8Encoding(false));
    }

    /// <summary>Lê e desliga SyncForceOnce (retorna true se estava ligado).</summary>
    public static bool TryConsumeSyncForceOnce(string tenantDir)
    {
        var iniPath = Path.Combine(tenantDir, "File.ini");
        // Unlike the writers, a missing file here just means there is nothing to consume.
        if (!File.Exists(iniPath))
            return false;

        var lines = File.ReadAllLines(iniPath).ToList();
        var idx = lines.FindIndex(l => l.TrimStart().StartsWith("SyncForceOnce=", StringComparison.OrdinalIgnoreCase));
        if (idx < 0)
            return false;

        var m = Regex.Match(lines[idx], @"^SyncForceOnce\s*=\s*(.+)$", RegexOptions.IgnoreCase);
        if (!m.Success)
            return false;

        var val = m.Groups[1].Value.Trim();
        // Only 1, true or yes count, compared case-sensitively. Any other value returns false and
        // leaves the file as it is.
        var on = val == "1" || val == "true" || val == "yes";
        if (!on)
            return false;

        // The flag is cleared on disk before true is returned, so the caller sees a given sync
        // request once.
        SetLine(lines, "SyncForceOnce", "0");
        File.WriteAllLines(iniPath, lines, new UTF8Encoding(false));
        return true;
    }

    public static void SaveFolderPairs(string tenantDir, IReadOnlyList<FolderPair> pairs)
    {
        var path = Path.Combine(tenantDir, "folders.ini");
        var sb = new StringBuilder();
        for (var i = 0; i < pairs.Count; i++)
        {
            var n = i + 1;
            // Pairs are renumbered from 1 in list order, and folders.ini is replaced as a whole.
            // An empty list therefore leaves an empty file.
            sb.AppendLine($"Local{n}={pairs[i].Local.TrimEnd('\\')}\\");
            sb.AppendLine($"Remote{n}={pairs[i].Remote}");
            sb.AppendLine($"Enabled{n}={(pairs[i].Enabled ? 1 : 0)}");
        }
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));

        // With no pairs, File.ini keeps its old Origem and Destino.
        if (pairs.Count > 0)
        {
            var iniPath = Path.Combine(tenantDir, "File.ini");
            if (File.Exists(iniPath))
            {
                var lines = File.ReadAllLines(iniPath).ToList();
                SetLine(lines, "Origem", pairs[0].Local.TrimEnd('\\') + "\\");
                SetLine(lines, "Destino", pairs[0].Remote);
                File.WriteAllLines(iniPath, lines, new UTF8Encoding(false));
            }
        }
    }

    /// <summary>Substitui ou acrescenta chave=valor; mantém restante do ficheiro.</summary>
    private static void SetLine(List<string> lines, string key, string value)
    {
        // The pattern matches the key at line start, ignoring case and any spaces before the =.
        // Only the first matching line is replaced, written with the key casing passed in, and a
        // key that is not found is appended at the end.
        var re = new Regex(@"^\s*" + Regex.Escape(key) + @"\s*=", RegexOptions.IgnoreCase);
        for (var i = 0; i < lines.Count; i++)
        {
            if (!re.IsMatch(lines[i]))
                continue;
            lines[i] = $"{key}={value}";
            return;
        }
        lines.Add($"{key}={value}");
    }
}
