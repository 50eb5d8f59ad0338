using System.Buffers.Text;
using System.Security.Cryptography;
using NSec.Cryptography;

namespace RALLAVIO.Core.Security;

/// <summary>
/// The agent's long-lived Ed25519 identity. The key is made once and kept in a DpapiSecretStore,
/// so the agent id and public key stay the same across starts.
/// </summary>
public sealed class IdentityKeyStore : IDisposable
{
    private static readonly SignatureAlgorithm Algorithm = SignatureAlgorithm.Ed25519;
    private readonly Key _key;

    public IdentityKeyStore(DpapiSecretStore store)
    {
        var stored = store.Load();
        if (stored is null)
        {
            _key = Key.Create(Algorithm, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
            stored = _key.Export(KeyBlobFormat.RawPrivateKey);
            store.Save(stored);
        }
        else
        {
            _key = Key.Import(Algorithm, stored, KeyBlobFormat.RawPrivateKey, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
        }
        // The private key bytes are zeroed as soon as the key object holds them.
        CryptographicOperations.ZeroMemory(stored);
        PublicKey = _key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
        // Derived as device ids are: 18 bytes of the key's SHA-256 give 24 base64url characters.
        AgentId = "agent_" + Base64Url.EncodeToString(SHA256.HashData(PublicKey).AsSpan(0, 18));
    }

    public string AgentId { get; }

    /// <summary>The raw 32-byte Ed25519 public key.</summary>
    public byte[] PublicKey { get; }

    public byte[] Sign(ReadOnlySpan<byte> data) => Algorithm.Sign(_key, data);

    /// <summary>
    /// A key or signature of the wrong size, or a key that does not import, verifies as false
    /// rather than throwing.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        if (publicKey.Length != Algorithm.PublicKeySize || signature.Length != Algorithm.SignatureSize) return false;
        return NSec.Cryptography.PublicKey.TryImport(Algorithm, publicKey, KeyBlobFormat.RawPublicKey, out var key)
            && Algorithm.Verify(key!, data, signature);
    }

    public void Dispose() => _key.Dispose();
}
