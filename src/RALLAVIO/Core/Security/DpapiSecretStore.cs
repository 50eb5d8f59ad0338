using System.Security.Cryptography;

namespace RALLAVIO.Core.Security;

/// <summary>
/// One secret in one file, protected with DPAPI for the current user. Save writes a temporary file
/// and moves it into place, so a crash never leaves half a secret behind.
/// </summary>
public sealed class DpapiSecretStore(string path)
{
    private readonly string _path = path;

    /// <summary>
    /// Returns the unprotected bytes, or null when nothing was saved yet. Protected data that does
    /// not unprotect throws CryptographicException.
    /// </summary>
    public byte[]? Load()
    {
        if (!File.Exists(_path)) return null;
        return ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
    }

    public void Save(byte[] secret)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temporary = _path + ".tmp";
        File.WriteAllBytes(temporary, ProtectedData.Protect(secret, null, DataProtectionScope.CurrentUser));
        File.Move(temporary, _path, overwrite: true);
    }
}
