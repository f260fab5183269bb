// Stand-in for System.Security.Cryptography.ProtectedData (Windows DPAPI), compiled into
// LanveDex.Core on non-Windows builds only; Windows builds use the real package. Same calls as the
// package: Protect/Unprotect with optional entropy and a scope. It encrypts for real (AES-GCM) with
// a key bound to its scope: CurrentUser to this user's name and home folder, LocalMachine to this
// machine's name and id. Like a DPAPI blob, its output starts with the bytes 01 00 00 00 and records
// its scope, so Unprotect reads either scope's blobs and throws CryptographicException on any other
// input.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private static readonly byte[] Header = [1, 0, 0, 0];
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[userData.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(KeyFor(scope, optionalEntropy), TagSize))
            aes.Encrypt(nonce, userData, cipher, tag);
        return [.. Header, (byte)scope, .. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        var start = Header.Length + 1;
        if (encryptedData.Length < start + NonceSize + TagSize || !encryptedData.AsSpan(0, Header.Length).SequenceEqual(Header)
            || encryptedData[Header.Length] > (byte)DataProtectionScope.LocalMachine)
            throw new CryptographicException("The data is invalid.");

        var blobScope = (DataProtectionScope)encryptedData[Header.Length];
        var nonce = encryptedData.AsSpan(start, NonceSize);
        var tag = encryptedData.AsSpan(start + NonceSize, TagSize);
        var cipher = encryptedData.AsSpan(start + NonceSize + TagSize);
        var plain = new byte[cipher.Length];
        using var aes = new AesGcm(KeyFor(blobScope, optionalEntropy), TagSize);
        aes.Decrypt(nonce, cipher, tag, plain);
        return plain;
    }

    private static byte[] KeyFor(DataProtectionScope scope, byte[]? entropy)
    {
        var identity = scope == DataProtectionScope.LocalMachine
            ? "machine:" + Environment.MachineName + ":" + ReadMachineId()
            : "user:" + Environment.UserName + ":" + Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return SHA256.HashData([.. Encoding.UTF8.GetBytes(identity), .. entropy ?? []]);
    }

    private static string ReadMachineId()
    {
        try
        {
            return File.ReadAllText("/etc/machine-id").Trim();
        }
        catch (IOException)
        {
            return "";
        }
        catch (UnauthorizedAccessException)
        {
            return "";
        }
    }
}
