using LanveDex.Core.Config;
using LanveDex.Core.Logging;

namespace LanveDex.Core.Security;

public static class FtpCredentialRepair
{
    /// <summary>
    /// Re-stores a FenvanorSync SecureString password (readable only by the Windows user who wrote
    /// it) in the machine-scoped form the service account can read; true when File.ini was
    /// rewritten. Other forms, and a password this account can't decrypt, are left alone.
    /// </summary>
    public static bool TryMigrateForService(string tenantDir, FileAgentLogger? log)
    {
        var config = IniConfigLoader.Load(tenantDir);
        if (!FtpPassword.IsSecureStringForm(config.PasswordProtected))
            return false;

        var (plain, ok, _) = FtpPassword.TryGetPlain(config);
        if (!ok || plain is null)
            return false;

        IniConfigStore.SavePasswordProtected(tenantDir, FtpPassword.ProtectForAgentStorage(plain));
        const string message = "Password FTP migrada de SecureString (utilizador) para DPAPI LocalMachine (servico).";
        if (log is null)
            MigrationLog.WriteOnce(tenantDir, "ftp-password-localmachine:" + tenantDir, message);
        else
            log.Info(message);
        return true;
    }
}
