/*
 * Builds a TenantConfig from a tenant folder. File.ini supplies the connection, schedule and
 * protection values. The folder pairs come from folders.ini when that file exists, and otherwise
 * from the single Origem/Destino pair in File.ini. Both files go through the same line parser, and
 * blank values are treated as absent so that defaults apply. ResolveTenantDir finds the folder
 * first by trying several sources in turn, and it accepts only one that exists and holds File.ini.
 */
using System.Text.RegularExpressions;
using LanveDex.Core.Sync;

namespace LanveDex.Core.Config;

// Suporta File.ini (legado) + folders.ini (Local1/Remote1, …).
public static class IniConfigLoader
{
    public static TenantConfig Load(string tenantDir)
    {
        // Load throws when File.ini is missing, while folders.ini is optional.
        var iniPath = Path.Combine(tenantDir, "File.ini");
        if (!File.Exists(iniPath))
            throw new FileNotFoundException("File.ini not found", iniPath);

        var fields = ParseIni(iniPath);
        var pairs = LoadFolderPairs(tenantDir, fields);

        // PortNumber wins over Port, and a missing or non-numeric value gives 21, so Port=abc
        // yields 21. A non-numeric HeartbeatHours likewise falls back to the default.
        return new TenantConfig
        {
            TenantDir = tenantDir,
            EmpName = Get(fields, "Emp_Name"),
            NasIp = Get(fields, "NAS_IP"),
            Username = Get(fields, "Username"),
            PasswordProtected = Get(fields, "Password"),
            ApiKey = Get(fields, "API_Key"),
            FtpPort = int.TryParse(Get(fields, "PortNumber") ?? Get(fields, "Port"), out var port) ? port : 21,
            SyncAt = Get(fields, "SyncAt"),
            HeartbeatHours = int.TryParse(Get(fields, "HeartbeatHours"), out var hb) ? hb : AgentScheduleSettings.DefaultHeartbeatHours,
            Pairs = pairs,
            Protection = SyncProtectionSettings.Parse(fields)
        };
    }

    /// <summary>Pasta do tenant: env → serviço → HKLM → pasta do .exe → C:\Bats</summary>
    public static string ResolveTenantDir()
    {
        // Each candidate passes only if NormalizeExistingDir finds the folder with a File.ini in
        // it; otherwise the next source is tried.
        var fromEnv = TenantDirStore.NormalizeExistingDir(Environment.GetEnvironmentVariable("LANVEDEX_DIR"));
        if (fromEnv != null)
            return fromEnv;

        var fromService = TenantDirStore.TryReadFromServiceInstall();
        if (fromService != null)
            return fromService;

        var fromRegistry = TenantDirStore.TryReadRegistry();
        if (fromRegistry != null)
            return fromRegistry;

        // Trailing separators are trimmed from the base directory before it is checked.
        var exeDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var beside = TenantDirStore.NormalizeExistingDir(exeDir);
        if (beside != null)
            return beside;

        var batsDefault = TenantDirStore.NormalizeExistingDir(@"C:\Bats");
        if (batsDefault != null)
            return batsDefault;

        var installHint = TenantDirStore.TryReadFromServiceInstall() ?? "(nao instalado)";
        throw new InvalidOperationException(
            "Nao encontrei File.ini. Execute LanveDex.Tray.exe na pasta de instalacao (onde esta File.ini), " +
            "reinstale com o Setup, ou defina LANVEDEX_DIR. " +
            "Servico aponta para: " + installHint +
            ". Log: " + Diagnostics.TrayBootLog.LogPath);
    }

    private static List<FolderPair> LoadFolderPairs(string tenantDir, Dictionary<string, string?> fileIni)
    {
        var foldersIni = Path.Combine(tenantDir, "folders.ini");
        // When folders.ini exists, it alone decides the pairs, even if it yields none. In that
        // case Origem and Destino in File.ini are not read.
        if (File.Exists(foldersIni))
            return LoadPairsFromFoldersIni(foldersIni);

        // Fallback File.ini Origem/Destino (single pair)
        var local = Get(fileIni, "Origem");
        var remote = Get(fileIni, "Destino") ?? "/Backups/";
        // Without Origem there is no pair. Local always ends in exactly one backslash, so
        // C:\Data\\ becomes C:\Data\.
        if (string.IsNullOrWhiteSpace(local))
            return new List<FolderPair>();

        return new List<FolderPair>
        {
            new()
            {
                Enabled = true,
                Local = local.TrimEnd('\\') + "\\",
                Remote = remote
            }
        };
    }

    private static List<FolderPair> LoadPairsFromFoldersIni(string path)
    {
        var map = ParseIni(path);
        // Keys are sorted as text, not by number, so Local10 comes before Local2.
        var locals = map.Where(kv => kv.Key.StartsWith("Local", StringComparison.OrdinalIgnoreCase))
            .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var list = new List<FolderPair>();
        // Remote{n} and Enabled{n} are matched to Local{n} by their number.
        foreach (var (key, l) in locals)
        {
            // Blank Local entries are skipped.
            if (string.IsNullOrWhiteSpace(l))
                continue;
            // Any key starting with Local counts, so n is whatever text follows it. With
            // Local3=D:\x, n is 3, and Remote3 and Enabled3 are looked up.
            var n = key["Local".Length..];
            // Only a missing Remote{n} gets /Backups/. An empty Remote{n}= stays empty, because
            // the parsed map keeps blank values.
            var r = map.GetValueOrDefault("Remote" + n) ?? "/Backups/";
            // A missing Enabled{n} means enabled. When it is present, only the exact value 1
            // enables the pair, so true or 0 disables it.
            var en = map.TryGetValue("Enabled" + n, out var e) ? e == "1" : true;
            list.Add(new FolderPair
            {
                Enabled = en,
                Local = l.TrimEnd('\\') + "\\",
                Remote = r
            });
        }
        return list;
    }

    private static Dictionary<string, string?> ParseIni(string path)
    {
        var d = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in File.ReadAllLines(path))
        {
            var line = rawLine.Trim();
            // Lines starting with ; or # are comments. Section headers such as [x] contain no =,
            // so the match below drops them.
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
                continue;

            // The key runs to the first =, so the value may itself contain =. For a repeated key,
            // case ignored, the last value is kept.
            var m = Regex.Match(line, @"^([^=]+)=(.*)$");
            if (!m.Success)
                continue;

            d[m.Groups[1].Value.Trim()] = m.Groups[2].Value.Trim();
        }
        return d;
    }

    /// <summary>
    /// Whitespace-only values count as missing, which lets callers chain ?? defaults.
    /// </summary>
    private static string? Get(Dictionary<string, string?> ini, string key) =>
        ini.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;
}
