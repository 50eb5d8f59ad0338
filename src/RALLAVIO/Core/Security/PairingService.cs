/*
 * Runs a single short-lived pairing window and issues signed device grants. Begin creates a random
 * secret and an X25519 ephemeral key, stores them as the only active state, and returns a QR
 * payload whose transcript is signed by the identity key. Complete checks a presented secret
 * against that state once, then CompleteVerified builds and signs the grant. All reads and writes
 * of the active state happen under one lock.
 */
namespace RALLAVIO.Core.Security;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NSec.Cryptography;

/// <summary>One explicit pairing window. Secrets are never persisted and older windows are invalidated.</summary>
public sealed class PairingService : IDisposable
{
    private static readonly KeyAgreementAlgorithm Agreement = KeyAgreementAlgorithm.X25519;

    /// <summary>
    /// Consumed is set by copying the record, so the copy still holds the same Secret array and key
    /// instance.
    /// </summary>
    private sealed record PairingState(byte[] Secret, Key EphemeralKey, DateTimeOffset ExpiresAt, bool Consumed);

    private IdentityKeyStore _identity;
    private readonly TimeProvider _timeProvider;
    private readonly Lock _gate = new();
    private PairingState? _active;

    public PairingService(IdentityKeyStore identity, TimeProvider? timeProvider = null)
    {
        _identity = identity;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public PairingQrPayload Begin(string signalUrl, string dtlsFingerprint)
    {
        // The 32 bytes become a 43-character Base64Url string once padding is trimmed, and the QR
        // code carries it as "pair_" plus that text.
        var secret = RandomNumberGenerator.GetBytes(32);
        // With export policy None the private half stays inside the Key object; only the public
        // half is exported below.
        var key = Key.Create(Agreement, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.None });
        var expires = _timeProvider.GetUtcNow() + TimeSpan.FromSeconds(120);
        lock (_gate)
        {
            // A new window disposes the previous key and zeroes its secret, so an earlier QR code
            // can no longer complete.
            _active?.EphemeralKey.Dispose();
            if (_active is not null) CryptographicOperations.ZeroMemory(_active.Secret);
            _active = new PairingState(secret, key, expires, false);
        }
        var ephemeral = Base64Url(key.PublicKey.Export(KeyBlobFormat.RawPublicKey));
        // The fixed label and newline-separated fields make one signature cover the agent id, the
        // DTLS fingerprint and the ephemeral public key together.
        var transcript = Encoding.UTF8.GetBytes($"RALLAVIO-DTLS-FINGERPRINT-1\n{_identity.AgentId}\n{dtlsFingerprint}\n{ephemeral}");
        return new PairingQrPayload(
            _identity.AgentId,
            Base64Url(_identity.PublicKey),
            ephemeral,
            dtlsFingerprint,
            Base64Url(_identity.Sign(transcript)),
            "pair_" + Base64Url(secret),
            signalUrl,
            expires.ToUnixTimeSeconds());
    }

    public SignedDeviceGrant Complete(string pairingSecret, string deviceId, string devicePublicKey, IReadOnlyList<DevicePermission> requestedPermissions)
    {
        PairingState state;
        lock (_gate)
        {
            state = _active ?? throw new InvalidOperationException("No active pairing.");
            // Expiry is inclusive: at exactly ExpiresAt the secret is rejected.
            if (state.Consumed || state.ExpiresAt <= _timeProvider.GetUtcNow()) throw new InvalidOperationException("Pairing secret expired or was already used.");
            var expected = DecodePairingSecret(pairingSecret);
            // FixedTimeEquals compares without early exit and returns false for a decoded secret
            // of the wrong length; the decoded copy is zeroed on both paths.
            try { if (!CryptographicOperations.FixedTimeEquals(state.Secret, expected)) throw new UnauthorizedAccessException("Invalid pairing secret."); }
            finally { CryptographicOperations.ZeroMemory(expected); }
            // Marking the state consumed inside the same lock means two concurrent calls with the
            // right secret cannot both pass.
            _active = state with { Consumed = true };
        }
        // Grant creation runs outside the lock because it touches no pairing state.
        return CompleteVerified(deviceId, devicePublicKey, requestedPermissions);
    }

    /// <summary>Creates a device grant only after mutual pairing finalization has authenticated and consumed the secret.</summary>
    public SignedDeviceGrant CompleteVerified(string deviceId, string devicePublicKey, IReadOnlyList<DevicePermission> requestedPermissions)
    {
        // Only the four listed permissions are kept, with duplicates dropped; View is put first if
        // absent, so [InputMouse, InputMouse] becomes [View, InputMouse].
        var permissions = requestedPermissions.Where(p => p is DevicePermission.View or DevicePermission.InputMouse or DevicePermission.InputKeyboard or DevicePermission.ClipboardText).Distinct().ToArray();
        if (!permissions.Contains(DevicePermission.View)) permissions = [DevicePermission.View, .. permissions];
        var issued = _timeProvider.GetUtcNow();
        // Web defaults give camelCase JSON names, and the grant runs one year from issue with a
        // 12-byte random nonce written as 24 lowercase hex characters. The signature covers
        // exactly these bytes.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new DeviceGrantPayload(1, _identity.AgentId, deviceId, devicePublicKey, permissions.Select(ToWireName).ToArray(), issued.ToUnixTimeSeconds(), issued.AddYears(1).ToUnixTimeSeconds(), Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant()), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        return new SignedDeviceGrant(Base64Url(payload), Base64Url(_identity.Sign(payload)));
    }

    private static string ToWireName(DevicePermission value) => value.ToString().ToLowerInvariant();

    private static byte[] DecodePairingSecret(string value) => value.StartsWith("pair_", StringComparison.Ordinal) ? Base64UrlDecode(value[5..]) : throw new UnauthorizedAccessException("Invalid pairing secret.");

    private static string Base64Url(ReadOnlySpan<byte> value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Padding is restored from the length: 43 characters gives (4 - 3) % 4 = 1 '=', and lengths
    /// divisible by 4 get none.
    /// </summary>
    private static byte[] Base64UrlDecode(string value) => Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));

    public void Dispose()
    {
        // Once _active is null, Complete throws InvalidOperationException until Begin runs again.
        lock (_gate)
        {
            _active?.EphemeralKey.Dispose();
            if (_active is not null) CryptographicOperations.ZeroMemory(_active.Secret);
            _active = null;
        }
    }
}
