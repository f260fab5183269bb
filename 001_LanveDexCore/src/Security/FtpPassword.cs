using System.Security.Cryptography;
using System.Text;
using LanveDex.Core.Config;

namespace LanveDex.Core.Security;

/// <summary>
/// Reads and writes the FTP password as File.ini and offsite.ini store it: hex starting "01000000"
/// is the FenvanorSync SecureString form (current-user DPAPI of the UTF-16 text), base64 of 16 bytes
/// or more is .NET DPAPI of the UTF-8 text, and anything else is plain text.
/// </summary>
public static class FtpPassword
{
    public static (string? Plain, bool Ok, string? Error) TryGetPlain(TenantConfig config)
    {
        var raw = config.PasswordProtected?.Trim();
        if (string.IsNullOrEmpty(raw))
            return (null, false, "Password FTP em falta em File.ini");

        try
        {
            if (IsSecureStringForm(raw))
                return (Encoding.Unicode.GetString(ProtectedData.Unprotect(Convert.FromHexString(raw), null, DataProtectionScope.CurrentUser)), true, null);

            var blob = TryFromBase64(raw);
            if (blob is { Length: >= 16 })
                return (Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, null, DataProtectionScope.LocalMachine)), true, null);
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            return (null, false, "Password FTP nao desencripta nesta conta Windows (" + Environment.UserName + ") — reintroduza em Ligacao.");
        }

        return (raw, true, null);
    }

    /// <summary>The FenvanorSync SecureString form: only the Windows user who wrote it can read it.</summary>
    public static bool IsSecureStringForm(string? stored) =>
        stored?.Trim().StartsWith("01000000", StringComparison.OrdinalIgnoreCase) == true;

    public static string? GetPlain(TenantConfig config) => TryGetPlain(config).Plain;

    public static bool IsDecryptable(TenantConfig config) => TryGetPlain(config).Ok;

    /// <summary>File.ini: machine scope, so the service account reads what the tray wrote.</summary>
    public static string ProtectForAgentStorage(string plain) => Protect(plain, DataProtectionScope.LocalMachine);

    /// <summary>offsite.ini: only the Windows user who saved it can read it back.</summary>
    public static string ProtectForCurrentUser(string plain) => Protect(plain, DataProtectionScope.CurrentUser);

    private static string Protect(string plain, DataProtectionScope scope) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, scope));

    private static byte[]? TryFromBase64(string raw)
    {
        try
        {
            return Convert.FromBase64String(raw);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
