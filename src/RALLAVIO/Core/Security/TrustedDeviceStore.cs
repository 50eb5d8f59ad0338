using System.Security.Cryptography;
using System.Text.Json;

namespace RALLAVIO.Core.Security;

public sealed record TrustedDevice(string DeviceId, string Name, string Ed25519PublicKey, HashSet<DevicePermission> Permissions, DateTimeOffset PairedAt, bool Revoked);

/// <summary>
/// Stores the paired-device list as JSON through DpapiSecretStore. Load returns an empty list when
/// nothing is stored, and the loaded byte buffer is zeroed after parsing.
/// </summary>
public sealed class TrustedDeviceStore(DpapiSecretStore secretStore)
{
    private DpapiSecretStore _secretStore = secretStore;
    public IReadOnlyList<TrustedDevice> Load()
    {
        var payload = _secretStore.Load();
        return payload is null ? [] : DeserializeAndClear(payload);
    }

    public void Save(IReadOnlyCollection<TrustedDevice> devices) => _secretStore.Save(JsonSerializer.SerializeToUtf8Bytes(devices, JsonOptions));
    /// <summary>
    /// Rewrites the whole list and keeps matching devices flagged as revoked instead of removing
    /// them. An unknown id saves the list unchanged.
    /// </summary>
    public void Revoke(string deviceId) => Save(Load().Select(device => device.DeviceId == deviceId ? device with { Revoked = true } : device).ToArray());

    /// <summary>
    /// Web defaults write camelCase names and read property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static IReadOnlyList<TrustedDevice> DeserializeAndClear(byte[] value)
    {
        // The finally block zeroes the buffer even when parsing throws.
        try { return JsonSerializer.Deserialize<TrustedDevice[]>(value, JsonOptions) ?? []; }
        finally { CryptographicOperations.ZeroMemory(value); }
    }
}
