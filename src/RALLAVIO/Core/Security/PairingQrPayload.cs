namespace RALLAVIO.Core.Security;

/// <summary>
/// What the pairing QR code carries: the agent's identity, the ephemeral X25519 key and DTLS
/// fingerprint it signed, the one-time secret, where to signal, and when the window closes (Unix
/// seconds).
/// </summary>
public sealed record PairingQrPayload(
    string AgentId,
    string AgentPublicKey,
    string EphemeralX25519PublicKey,
    string DtlsFingerprint,
    string FingerprintSignature,
    string? PairingSecret,
    string SignalUrl,
    long ExpiresAt);

/// <summary>
/// Payload is the base64url JSON of a DeviceGrantPayload and Signature its Ed25519 signature by the
/// agent's identity key.
/// </summary>
public sealed record SignedDeviceGrant(string Payload, string Signature);

public sealed record DeviceGrantPayload(
    int Version,
    string AgentId,
    string DeviceId,
    string DevicePublicKey,
    string[] Permissions,
    long IssuedAt,
    long ExpiresAt,
    string Nonce);
