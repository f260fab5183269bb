/*
 * Round-trips each stored form of the FTP password through FtpPassword.TryGetPlain. It then checks
 * that FtpCredentialRepair rewrites File.ini only when it holds the SecureString form and that
 * form decrypts.
 */
using System.Security.Cryptography;
using System.Text;
using LanveDex.Core.Config;
using LanveDex.Core.Security;

namespace LanveDex.Tests;

/// <summary>The stored FTP password forms and their migration for the service account.</summary>
public class SecurityTests
{
    /// <summary>
    /// Builds the SecureString form as FtpPassword reads it: current-user ProtectedData over the
    /// UTF-16 bytes, written as hex.
    /// </summary>
    private static string SecureStringForm(string plain) =>
        Convert.ToHexString(ProtectedData.Protect(Encoding.Unicode.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    private static (string? Plain, bool Ok, string? Error) Read(string stored) =>
        FtpPassword.TryGetPlain(new TenantConfig { TenantDir = "", PasswordProtected = stored });

    [Fact]
    public void Each_stored_form_reads_back_and_a_blob_that_does_not_decrypt_is_refused()
    {
        var secureString = SecureStringForm("p@ss-Ç");
        Assert.StartsWith("01000000", secureString);

        Assert.Equal(("plain-pass", true, null), Read("plain-pass"));
        Assert.Equal(("p@ss-Ç", true, null), Read(secureString));
        // Both base64 forms read back even though TryGetPlain unprotects with LocalMachine scope,
        // because Unprotect decrypts with the scope recorded in the blob.
        Assert.Equal(("machine-pass", true, null), Read(FtpPassword.ProtectForAgentStorage("machine-pass")));
        Assert.Equal(("user-pass", true, null), Read(FtpPassword.ProtectForCurrentUser("user-pass")));

        // The A's make this valid hex that starts 01 00 00 00, but the scope byte after it is
        // 0xAA, outside both scopes. Unprotect therefore throws, and the error names decryption.
        var broken = Read("01000000" + new string('A', 80));
        Assert.False(broken.Ok);
        Assert.Null(broken.Plain);
        Assert.Contains("desencripta", broken.Error);
        Assert.False(Read("").Ok);
    }

    [Fact]
    public void Migration_rewrites_only_the_SecureString_form()
    {
        var dir = Directory.CreateTempSubdirectory("lanvedex-migrate-").FullName;
        var ini = Path.Combine(dir, "File.ini");
        try
        {
            File.WriteAllLines(ini, ["Emp_Name=acme", "Password=" + SecureStringForm("nas-pass"), "API_Key=k"]);

            Assert.True(FtpCredentialRepair.TryMigrateForService(dir, null));

            var migrated = IniConfigLoader.Load(dir);
            Assert.DoesNotContain("01000000", migrated.PasswordProtected);
            Assert.Equal("nas-pass", FtpPassword.GetPlain(migrated));
            Assert.Contains("Emp_Name=acme", File.ReadAllLines(ini));
            Assert.Contains("migrada", File.ReadAllText(Path.Combine(dir, "Logs", "LanveDex.log")));

            // An already migrated value, a plain value and an undecryptable one (the B's give
            // scope byte 0xBB) each return false and leave the file exactly as written.
            foreach (var stored in new[] { migrated.PasswordProtected!, "plain-pass", "01000000" + new string('B', 80) })
            {
                File.WriteAllLines(ini, ["Password=" + stored]);
                Assert.False(FtpCredentialRepair.TryMigrateForService(dir, null));
                Assert.Equal("Password=" + stored, File.ReadAllText(ini).Trim());
            }
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
