using RALLAVIO.Core.Security;

namespace RALLAVIO.Core.IPC;

/// <summary>
/// A tray request over the pairing pipe; "pairing.create" is the only type served.
/// </summary>
public sealed record PairingUiRequest(string Type);

public sealed record PairingUiResponse(bool Success, PairingQrPayload? Pairing, string? Error);
