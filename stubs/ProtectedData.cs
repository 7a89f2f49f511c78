// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws off
// Windows: only what Settings.cs calls. It seals with AES-GCM under a random key kept for this
// user in the home folder, outside MirrorDesk's data folder, with the entropy bound as
// associated data. Compiled into the tests off Windows in place of the package.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private static readonly object Gate = new();
    private static byte[]? _key;

    private static byte[] UserKey()
    {
        lock (Gate)
        {
            if (_key != null) return _key;
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mirrordesk-dpapi-standin.key");
            if (!File.Exists(path)) File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
            return _key = File.ReadAllBytes(path);
        }
    }

    /// <summary>Blob layout: 12-byte nonce, 16-byte tag, then the cipher text.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[12 + 16 + userData.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
        using var aes = new AesGcm(UserKey(), 16);
        aes.Encrypt(blob.AsSpan(0, 12), userData, blob.AsSpan(28), blob.AsSpan(12, 16), optionalEntropy);
        return blob;
    }

    /// <summary>Throws CryptographicException for a blob it did not make or other entropy.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("not a protected blob");
        var plain = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(UserKey(), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
        return plain;
    }
}
