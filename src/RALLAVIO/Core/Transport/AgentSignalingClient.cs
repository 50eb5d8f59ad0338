/*
 * Connects an agent to a signaling server over a WebSocket whose query string carries a signed
 * identity, then loops receiving JSON messages and dispatching each by its "type" to the WebRTC
 * peer session, the pairing service and the trusted-device store. While connected, a background
 * loop resends the revoked device ids, waiting five seconds between sends. All outbound messages
 * pass through SendAsync, which needs the socket that RunAsync assigns and lets only one send run
 * at a time. Pairing registration is an HTTP POST to the same host, with the scheme mapped between
 * ws(s) and http(s).
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RALLAVIO.Core.Security;

namespace RALLAVIO.Core.Transport;

public sealed class AgentSignalingClient : IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, matching the
    /// camelCase anonymous objects sent below.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the HttpClient itself, so DisposeAsync never disposes
    /// a caller's client.
    /// </summary>
    private readonly bool _ownsHttp;
    /// <summary>
    /// Count of one serializes socket writes, because the revocation loop and the receive loop both
    /// send and a ClientWebSocket allows one outstanding send at a time.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private Uri signalingUri;
    private IdentityKeyStore identity;
    private PairingService pairing;
    private SipsorceryPeerSession peer;
    private TrustedDeviceStore trustedDevices;
    private CloudEnrollment? cloudEnrollment;
    private ClientWebSocket? _socket;
    /// <summary>
    /// Tracks whether peer.InitializeAsync has run for the current ICE configuration; cleared when
    /// new TURN credentials arrive so the next peer.ready initializes again.
    /// </summary>
    private bool _peerInitialized;
    private string? _activePeerId;
    /// <summary>
    /// 262144 bytes, the cap on one reassembled incoming message.
    /// </summary>
    private const int MaximumSignalBytes = 256 * 1024;

    public AgentSignalingClient(
        Uri signalingBaseUri,
        IdentityKeyStore identity,
        PairingService pairing,
        SipsorceryPeerSession peer,
        TrustedDeviceStore trustedDevices,
        HttpClient? httpClient = null,
        CloudEnrollment? cloudEnrollment = null)
    {
        this.signalingUri = signalingBaseUri;
        this.identity = identity;
        this.pairing = pairing;
        this.peer = peer;
        this.trustedDevices = trustedDevices;
        this.cloudEnrollment = cloudEnrollment;
        _http = httpClient ?? new HttpClient();
        _ownsHttp = httpClient is null;
    }

    public event EventHandler<string>? StatusChanged;
    public event EventHandler<string>? PeerReady;
    public event EventHandler<string>? PeerLeft;
    public event EventHandler<string>? SessionLimitReached;

    /// <summary>
    /// Starts a local pairing bound to the rendezvous URI and DTLS fingerprint, registers it with
    /// the server under a signed identity statement, and returns the local payload completed with
    /// the server's secret and expiry.
    /// </summary>
    public async ValueTask<PairingQrPayload> CreatePairingAsync(CancellationToken cancellationToken)
    {
        var rendezvous = RendezvousUri();
        var local = this.pairing.Begin(rendezvous.ToString(), peer.DtlsFingerprint);
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // 24 random bytes encode to 32 base64url characters with no padding.
        var nonce = Base64Url(RandomNumberGenerator.GetBytes(24));
        // Same statement layout as AuthenticatedRendezvousUri, with the agent id appearing twice,
        // so both signatures cover identical fields.
        var payload = Encoding.UTF8.GetBytes(
            $"RALLAVIO-SIGNALING-IDENTITY-1\nagent\n{identity.AgentId}\n{identity.AgentId}\n{timestamp}\n{nonce}");
        var request = new
        {
            computerId = this.cloudEnrollment?.ComputerId,
            token = this.cloudEnrollment?.Token,
            agentId = identity.AgentId,
            publicKey = Base64Url(identity.PublicKey),
            ephemeralKey = local.EphemeralX25519PublicKey,
            dtlsFingerprint = local.DtlsFingerprint,
            fingerprintSignature = local.FingerprintSignature,
            timestamp,
            nonce,
            signature = Base64Url(identity.Sign(payload))
        };
        using var response = await _http.PostAsync(
            HttpUri("/v1/pairing"),
            new StringContent(JsonSerializer.Serialize(request, JsonOptions), Encoding.UTF8, "application/json"),
            cancellationToken).ConfigureAwait(false);
        // A non-success status throws here before the body is read.
        response.EnsureSuccessStatusCode();
        using var body = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        var root = body.RootElement;
        // Copies the local record with the server's values; a missing "secret" or "expiresAt"
        // property throws.
        return local with
        {
            PairingSecret = root.GetProperty("secret").GetString(),
            ExpiresAt = root.GetProperty("expiresAt").GetInt64()
        };
    }

    /// <summary>
    /// Opens one connection per call, replacing any earlier socket, and returns when the socket
    /// leaves the Open state or the token is cancelled; a Close frame or bad message surfaces as an
    /// exception after the finally block runs.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        _socket?.Dispose();
        _socket = new ClientWebSocket();
        // Linked source lets the finally block stop the revocation loop without cancelling the
        // caller's token.
        using var syncCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task? revocationSync = null;
        try
        {
            await _socket.ConnectAsync(AuthenticatedRendezvousUri(), cancellationToken).ConfigureAwait(false);
            StatusChanged?.Invoke(this, "connected");
            // Started without awaiting so it runs alongside the receive loop below.
            revocationSync = SyncRevocationsAsync(syncCancellation.Token);
            // With an enrollment, a fresh pairing is registered on every connection.
            if (cloudEnrollment is not null)
                await CreatePairingAsync(cancellationToken).ConfigureAwait(false);
            while (_socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
                await HandleAsync(await ReceiveAsync(_socket, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            syncCancellation.Cancel();
            // The loop catches its own send failures and cancellation, so this await normally just
            // waits for it to finish before "disconnected" is raised.
            if (revocationSync is not null) await revocationSync.ConfigureAwait(false);
            StatusChanged?.Invoke(this, "disconnected");
        }
    }

    /// <summary>
    /// Routes one message by its "type"; unknown types fall through and are ignored, while a
    /// missing "type" or invalid JSON throws and ends RunAsync.
    /// </summary>
    private async ValueTask HandleAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        switch (root.GetProperty("type").GetString())
        {
            case "cloud.pairing.request":
                if (cloudEnrollment is not null) await CreatePairingAsync(cancellationToken).ConfigureAwait(false);
                break;
            case "turn.credentials":
                peer.ConfigureIceServers(
                    root.GetProperty("urls").EnumerateArray().Select(value => value.GetString()!).ToArray(),
                    root.GetProperty("username").GetString()!,
                    root.GetProperty("credential").GetString()!);
                // The peer is not reset here; the next peer.ready runs InitializeAsync again with
                // the new servers.
                _peerInitialized = false;
                break;
            case "peer.ready":
                // A ready notice flagged as pairing does not start a media session.
                if (root.TryGetProperty("pairing", out var pairing) && pairing.ValueKind == JsonValueKind.True)
                    break;
                _activePeerId = root.GetProperty("peerId").GetString();
                if (_activePeerId is not null)
                    PeerReady?.Invoke(this, _activePeerId);
                // A peer already initialized for an earlier client is reset first, so the offer
                // below describes a fresh session.
                if (_peerInitialized)
                {
                    peer.ResetForNewClient();
                    _peerInitialized = false;
                }
                await EnsurePeerInitializedAsync(cancellationToken).ConfigureAwait(false);
                var offer = await peer.CreateOfferAsync(cancellationToken).ConfigureAwait(false);
                // The client's reply comes back later as signal.answer.
                await SendAsync(new { type = "signal.offer", sdp = offer }, cancellationToken).ConfigureAwait(false);
                break;
            case "pairing.request":
                await HandlePairingRequestAsync(root, cancellationToken).ConfigureAwait(false);
                break;
            case "signal.answer":
                await peer.ApplyAnswerAsync(root.GetProperty("sdp").GetString()!, cancellationToken).ConfigureAwait(false);
                break;
            case "signal.ice":
                await peer.AddRemoteIceCandidateAsync(
                    root.GetProperty("candidate").GetString()!,
                    root.TryGetProperty("sdpMid", out var sdpMid) ? sdpMid.GetString() : null,
                    root.TryGetProperty("sdpMLineIndex", out var sdpMLineIndex) ? sdpMLineIndex.GetUInt16() : null,
                    cancellationToken).ConfigureAwait(false);
                break;
            case "peer.left":
                // Without a peerId the active peer is assumed to have left; a leave for a
                // different peer keeps the active one.
                var left = root.TryGetProperty("peerId", out var leftPeer) ? leftPeer.GetString() : _activePeerId;
                if (left is not null)
                    PeerLeft?.Invoke(this, left);
                if (_activePeerId == left)
                    _activePeerId = null;
                StatusChanged?.Invoke(this, "waiting");
                break;
            case "session.limit_reached":
                var limitedPeer = _activePeerId;
                // The event fires only when a peer is active, but the status is raised either way.
                if (limitedPeer is not null)
                {
                    SessionLimitReached?.Invoke(this, limitedPeer);
                    _activePeerId = null;
                }
                StatusChanged?.Invoke(this, "session-limit-reached");
                break;
            case "signal.error":
                // A null code yields the status "error:".
                StatusChanged?.Invoke(this, "error:" + root.GetProperty("code").GetString());
                break;
        }
    }

    /// <summary>
    /// Accepts a pairing request only when its device id is the hash-derived id of the supplied
    /// key, then stores the device as trusted and replies with a signed grant.
    /// </summary>
    private async ValueTask HandlePairingRequestAsync(JsonElement root, CancellationToken cancellationToken)
    {
        var deviceId = root.GetProperty("deviceId").GetString()!;
        var publicKey = root.GetProperty("devicePublicKey").GetString()!;
        if (DerivedDeviceId(publicKey) != deviceId)
            throw new InvalidDataException("Pairing request device id does not match its key.");
        // Names are parsed case-insensitively; an unknown name makes Enum.Parse throw and aborts
        // the pairing.
        var requested = root.GetProperty("permissions").EnumerateArray()
            .Select(value => Enum.Parse<DevicePermission>(value.GetString()!, true))
            .ToArray();
        var grant = pairing.CompleteVerified(deviceId, publicKey, requested);
        // Only four requested kinds are stored, View is always added and duplicates collapse; for
        // example ["view","pointer","pointer"] stores {Pointer, View}.
        var permissions = requested
            .Where(permission => permission is DevicePermission.Pointer or DevicePermission.Text or
                DevicePermission.Shortcuts or DevicePermission.Filesystem)
            .Append(DevicePermission.View)
            .ToHashSet();
        // Any earlier entry for the same device is replaced by a new, unrevoked one. The label
        // takes the last six characters; a verified id is always 31 characters, "device_" plus 24.
        var devices = trustedDevices.Load()
            .Where(device => device.DeviceId != deviceId)
            .Append(new TrustedDevice(
                deviceId,
                "Device " + deviceId[^6..],
                publicKey,
                permissions,
                DateTimeOffset.UtcNow,
                false))
            .ToArray();
        trustedDevices.Save(devices);
        // The revocation list goes out before the grant.
        await SendRevocationsAsync(cancellationToken).ConfigureAwait(false);
        await SendAsync(new
        {
            type = "pairing.grant",
            payload = grant.Payload,
            signature = grant.Signature
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Idempotent: InitializeAsync runs only while the flag is clear.
    /// </summary>
    private async ValueTask EnsurePeerInitializedAsync(CancellationToken cancellationToken)
    {
        if (_peerInitialized)
            return;
        await peer.InitializeAsync(cancellationToken).ConfigureAwait(false);
        _peerInitialized = true;
    }

    private async Task SyncRevocationsAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try { await SendRevocationsAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // A failed send is ignored and retried after the delay unless cancellation caused
                // it.
                if (cancellationToken.IsCancellationRequested) break;
            }
            try { await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Sends the full current list of revoked ids each time, an empty array when none are revoked.
    /// </summary>
    private ValueTask SendRevocationsAsync(CancellationToken cancellationToken) => SendAsync(new
    {
        type = "devices.revoked",
        deviceIds = trustedDevices.Load().Where(device => device.Revoked).Select(device => device.DeviceId).ToArray()
    }, cancellationToken);

    /// <summary>
    /// Serialization happens before taking the lock, so the lock covers only the socket write;
    /// throws when RunAsync has not assigned a socket.
    /// </summary>
    private async ValueTask SendAsync<T>(T value, CancellationToken cancellationToken)
    {
        var socket = _socket ?? throw new InvalidOperationException("Signaling is not connected.");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Reassembles a message from 16 KiB reads until EndOfMessage. The size check runs after each
    /// write, so exactly 262144 bytes (16 full reads) is accepted and a 17th full read throws.
    /// </summary>
    private static async ValueTask<byte[]> ReceiveAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        using var stream = new MemoryStream();
        var buffer = new byte[16 * 1024];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
            // A Close frame becomes an exception, which ends the loop in RunAsync.
            if (result.MessageType == WebSocketMessageType.Close)
                throw new WebSocketException("Signaling WebSocket closed.");
            await stream.WriteAsync(buffer.AsMemory(0, result.Count), cancellationToken).ConfigureAwait(false);
            if (stream.Length > MaximumSignalBytes)
                throw new InvalidDataException("Signaling message exceeds 256 KiB.");
        } while (!result.EndOfMessage);
        return stream.ToArray();
    }

    /// <summary>
    /// Builds the connection URI with a freshly timestamped nonce and signature on each call; keys
    /// and values are percent-escaped.
    /// </summary>
    private Uri AuthenticatedRendezvousUri()
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var nonce = Base64Url(RandomNumberGenerator.GetBytes(24));
        var payload = Encoding.UTF8.GetBytes(
            $"RALLAVIO-SIGNALING-IDENTITY-1\nagent\n{identity.AgentId}\n{identity.AgentId}\n{timestamp}\n{nonce}");
        var query = new Dictionary<string, string>
        {
            ["role"] = "agent",
            ["agentId"] = identity.AgentId,
            ["publicKey"] = Base64Url(identity.PublicKey),
            ["timestamp"] = timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["nonce"] = nonce,
            ["signature"] = Base64Url(identity.Sign(payload))
        };
        return new UriBuilder(RendezvousUri())
        {
            Query = string.Join("&", query.Select(pair =>
                Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)))
        }.Uri;
    }

    private Uri RendezvousUri()
    {
        var uri = new UriBuilder(signalingUri);
        uri.Scheme = signalingUri.Scheme switch
        {
            "https" => "wss",
            "http" => "ws",
            "wss" or "ws" => signalingUri.Scheme,
            _ => throw new ArgumentException("RALLAVIO signaling requires HTTP(S) or WS(S).")
        };
        uri.Path = "/v1/rendezvous/" + identity.AgentId;
        uri.Query = string.Empty;
        return uri.Uri;
    }

    /// <summary>
    /// Inverse scheme mapping of RendezvousUri, with the given path and the query cleared.
    /// </summary>
    private Uri HttpUri(string path)
    {
        var uri = new UriBuilder(signalingUri);
        uri.Scheme = signalingUri.Scheme switch
        {
            "wss" => "https",
            "ws" => "http",
            "https" or "http" => signalingUri.Scheme,
            _ => throw new ArgumentException("RALLAVIO signaling requires HTTP(S) or WS(S).")
        };
        uri.Path = path;
        uri.Query = string.Empty;
        return uri.Uri;
    }

    private static string DerivedDeviceId(string publicKey)
    {
        var key = Base64UrlDecode(publicKey);
        if (key.Length != 32)
            throw new InvalidDataException("Ed25519 public key must be 32 bytes.");
        // The first 18 bytes of the SHA-256 hash encode to exactly 24 base64url characters.
        return "device_" + Base64Url(SHA256.HashData(key).AsSpan(0, 18));
    }

    private static string Base64Url(ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string value) =>
        Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));

    public async ValueTask DisposeAsync()
    {
        // The HttpClient is disposed only if this instance created it.
        await WebSocketShutdown.CloseQuietlyAsync(_socket, "RALLAVIO stopped").ConfigureAwait(false);
        if (_ownsHttp)
            _http.Dispose();
    }
}
