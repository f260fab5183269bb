using System.Text.RegularExpressions;
using LanveDex.Core.Rclone;

namespace LanveDex.Core.Sync;

/// <summary>
/// Sync protection from File.ini: SyncDeletes=0 turns deletes on the NAS off (copy instead of
/// sync), SyncMaxDeletes caps the deletes a sync may make without being forced.
/// </summary>
public sealed class SyncProtectionSettings
{
    public const int DefaultMaxDeletes = 500;

    /// <summary>Names that ransomware leaves behind: encrypted copies and ransom notes.</summary>
    public static readonly Regex SuspiciousName = new(
        @"\.(locked|locky|crypt|crypted|crypto|encrypted|enc|cerber\d?|zepto|odin|wcry|wncry|wnry|ryk|ryuk|conti|lockbit|makop|phobos|dharma|djvu|stop)$|decrypt|ransom",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public bool AllowDeletes { get; init; } = true;
    public int MaxDeletes { get; init; } = DefaultMaxDeletes;

    public static SyncProtectionSettings Parse(IReadOnlyDictionary<string, string?> fields)
    {
        var deletes = fields.GetValueOrDefault("SyncDeletes")?.Trim().ToLowerInvariant();
        return new SyncProtectionSettings
        {
            AllowDeletes = deletes is not ("0" or "false" or "no"),
            MaxDeletes = int.TryParse(fields.GetValueOrDefault("SyncMaxDeletes"), out var max) && max >= 0 ? max : DefaultMaxDeletes,
        };
    }
}

public sealed record SyncProtectionDecision(
    SyncProtectionAction Action,
    string Reason,
    string LocalRoot,
    bool Forced,
    int PlannedDeletes,
    IReadOnlyList<string> SuspiciousFiles)
{
    public int SuspiciousTransfers => SuspiciousFiles.Count;

    public Dictionary<string, object?> ToSummaryFragment() => new()
    {
        ["local"] = LocalRoot,
        ["action"] = Action.ToString(),
        ["reason"] = Reason,
        ["forced"] = Forced,
        ["planned_deletes"] = PlannedDeletes,
        ["suspicious_transfers"] = SuspiciousTransfers,
        ["suspicious_sample"] = SuspiciousFiles.Take(10).ToList(),
    };
}

public static class SyncProtectionGuard
{
    /// <summary>
    /// Judges a pair on its dry-run plan. Suspicious uploads are always left out; deletes off in
    /// File.ini means a copy; forced or no deletes planned means a sync with deletes; otherwise an
    /// empty local folder or more deletes than SyncMaxDeletes blocks the pair until it is forced.
    /// </summary>
    public static SyncProtectionDecision EvaluateWithPaths(
        SyncProtectionSettings settings,
        string localRoot,
        RcloneLogPlan dryRunPlan,
        bool allowDangerousDeletes)
    {
        var suspicious = dryRunPlan.ToTransfer.Distinct().Where(p => SyncProtectionSettings.SuspiciousName.IsMatch(p)).ToList();
        var deletes = dryRunPlan.ToDelete.Distinct().Count();
        SyncProtectionDecision Decide(SyncProtectionAction action, string reason) =>
            new(action, reason, localRoot, allowDangerousDeletes, deletes, suspicious);

        if (!settings.AllowDeletes)
            return Decide(SyncProtectionAction.ProceedWithoutDeletes, "Deletes no NAS desligados (File.ini SyncDeletes=0): copia sem apagar.");
        if (allowDangerousDeletes)
            return Decide(SyncProtectionAction.ProceedWithDeletes, $"Sync forcado: {deletes} delete(s) no NAS permitidos.");
        if (deletes == 0)
            return Decide(SyncProtectionAction.ProceedWithDeletes, "Sem deletes planeados no NAS.");
        if (!Directory.Exists(localRoot) || !Directory.EnumerateFiles(localRoot, "*", SearchOption.AllDirectories).Any())
            return Decide(SyncProtectionAction.BlockRequireForce, $"Pasta local {localRoot} sem ficheiros: o sync apagaria {deletes} ficheiro(s) no NAS.");
        if (deletes > settings.MaxDeletes)
            return Decide(SyncProtectionAction.BlockRequireForce, $"O sync apagaria {deletes} ficheiro(s) no NAS (limite File.ini SyncMaxDeletes={settings.MaxDeletes}).");
        return Decide(SyncProtectionAction.ProceedWithDeletes, $"{deletes} delete(s) no NAS dentro do limite ({settings.MaxDeletes}).");
    }

    /// <summary>
    /// rclone arguments for the real run: copy or sync, each suspicious file excluded by its exact
    /// path, and an unforced sync kept within SyncMaxDeletes.
    /// </summary>
    public static string[] BuildSyncCommandArgs(string local, string remote, SyncProtectionDecision decision, SyncProtectionSettings settings)
    {
        var args = new List<string> { decision.Action == SyncProtectionAction.ProceedWithoutDeletes ? "copy" : "sync", local, remote };
        foreach (var file in decision.SuspiciousFiles)
            args.AddRange(["--exclude", "/" + Regex.Replace(file, @"[\\*?\[\]{}]", @"\$0")]);
        if (decision.Action == SyncProtectionAction.ProceedWithDeletes && !decision.Forced)
            args.AddRange(["--max-delete", settings.MaxDeletes.ToString()]);
        return args.ToArray();
    }
}
