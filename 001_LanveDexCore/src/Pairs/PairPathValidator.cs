/*
 * Rejects a pair whose local path is a bare drive root or whose remote path is empty or only
 * slashes; both checks run, and Ok is true only when neither fired.
 */
using System.Text.RegularExpressions;

namespace LanveDex.Core.Pairs;

public static class PairPathValidator
{
    /// <summary>Bloqueia local = raiz da unidade (ex.: E:\) e remote = raiz (/). Sugere subpasta.</summary>
    public static (bool Ok, string Message) Validate(string local, string remote)
    {
        var errors = new List<string>();
        // Trailing backslashes are dropped first, so "E:\" becomes "E:" and matches the drive-root
        // pattern.
        var l = local.TrimEnd('\\');
        if (string.IsNullOrWhiteSpace(l))
            errors.Add("Local path is empty");
        else if (Regex.IsMatch(l, @"^[A-Za-z]:$"))
            errors.Add($"Local path is drive root ({l}) - use a subfolder e.g. {l}\\Backups");

        var r = remote?.Trim().Trim('/') ?? "";
        if (string.IsNullOrWhiteSpace(r))
            errors.Add("Remote FTP path cannot be / (root) - use e.g. /Backups/");

        return (errors.Count == 0, string.Join("; ", errors));
    }
}
