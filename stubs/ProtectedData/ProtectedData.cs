// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which only throws off
// Windows. Compiled into the core when not building on Windows. Protect seals the data with
// AES-GCM under a random per-user key kept in an owner-only file; the entropy is the associated
// data, so the same entropy is needed to unprotect. Tampered data throws CryptographicException.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser }

public static class ProtectedData
{
    private const int NonceBytes = 12, TagBytes = 16, KeyBytes = 32;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sealedData = new byte[NonceBytes + TagBytes + userData.Length];
        var nonce = sealedData.AsSpan(0, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(UserKey(), TagBytes);
        aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceBytes + TagBytes), sealedData.AsSpan(NonceBytes, TagBytes), optionalEntropy);
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceBytes + TagBytes) throw new CryptographicException("The protected data is too short.");
        var plain = new byte[encryptedData.Length - NonceBytes - TagBytes];
        using var aes = new AesGcm(UserKey(), TagBytes);
        aes.Decrypt(encryptedData.AsSpan(0, NonceBytes), encryptedData.AsSpan(NonceBytes + TagBytes), encryptedData.AsSpan(NonceBytes, TagBytes), plain, optionalEntropy);
        return plain;
    }

    /// <summary>
    /// The key file is made once per user, readable and writable by its owner only; a second
    /// process that races the first reads the key the first one wrote.
    /// </summary>
    private static byte[] UserKey()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "dpapi-standin");
        var path = Path.Combine(directory, "user.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(directory);
        var key = RandomNumberGenerator.GetBytes(KeyBytes);
        try
        {
            using var file = new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
            file.Write(key);
            return key;
        }
        catch (IOException) when (File.Exists(path))
        {
            return File.ReadAllBytes(path);
        }
    }
}
