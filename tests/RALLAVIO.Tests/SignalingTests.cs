/*
 * Runs the agent's signaling client against a real rendezvous server on loopback, with each test's
 * client connecting over a WebSocket and reading JSON messages. InitializeAsync builds the agent's
 * identity, trusted-device store, pairing service and peer session in a temp folder, starts
 * RunAsync and waits for the "connected" status, so every test begins with the agent already
 * registered. The tests share the running task, the trusted store and the identity: pairing adds a
 * device to the store, revocation removes access, and a bad pairing faults the run. DisposeAsync
 * cancels the run and tears down in reverse order of use.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using NSec.Cryptography;
using RALLAVIO.Core.Security;
using RALLAVIO.Core.Transport;
using RALLAVIO.Rendezvous;

namespace RALLAVIO.Tests;

/// <summary>
/// The agent's signaling jobs against the rendezvous stand-in, joined as the agent's start joins
/// them, with a test client on a WebSocket.
/// </summary>
public sealed class SignalingTests : IAsyncLifetime
{
    /// <summary>
    /// Holds the identity key and trusted-device files for this test instance; DisposeAsync deletes
    /// it recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("rallavio-signaling-").FullName;
    private readonly CancellationTokenSource _stop = new();
    private WebApplication _server = null!;
    private IdentityKeyStore _identity = null!;
    private TrustedDeviceStore _trusted = null!;
    private PairingService _pairing = null!;
    private SipsorceryPeerSession _peer = null!;
    private AgentSignalingClient _signaling = null!;
    private Task _run = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port; Urls reports the bound address only after
        // StartAsync, which is why the client is built afterwards.
        _server = RendezvousServer.Create(["--urls", "http://127.0.0.1:0"]);
        await _server.StartAsync();
        _identity = new IdentityKeyStore(new DpapiSecretStore(Path.Combine(_folder, "identity.key")));
        _trusted = new TrustedDeviceStore(new DpapiSecretStore(Path.Combine(_folder, "trusted-devices.bin")));
        _pairing = new PairingService(_identity);
        _peer = new SipsorceryPeerSession(PeerSessionTests.Generate());
        _signaling = new AgentSignalingClient(new Uri(_server.Urls.First()), _identity, _pairing, _peer, _trusted);
        var connected = new TaskCompletionSource();
        // The handler is attached before RunAsync starts so the first "connected" cannot be
        // missed; TrySetResult ignores any later reconnects.
        _signaling.StatusChanged += (_, status) => { if (status == "connected") connected.TrySetResult(); };
        _run = _signaling.RunAsync(_stop.Token);
        // Bounds setup at 30 s so a server that never accepts the agent fails the test instead of
        // hanging it.
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    public async Task DisposeAsync()
    {
        _stop.Cancel();
        // WhenAny completes without rethrowing, so a run that faulted (as in the impostor pairing)
        // does not break teardown.
        await Task.WhenAny(_run);
        // The signaling client is disposed before the peer, pairing and identity objects it was
        // built on.
        await _signaling.DisposeAsync();
        _peer.Dispose();
        _pairing.Dispose();
        _identity.Dispose();
        await _server.DisposeAsync();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The device id is "device_" plus Base64Url of the first 18 bytes of the SHA-256 of the raw
    /// Ed25519 key, so 24 characters with no padding; the impostor case relies on an id not
    /// matching its key.
    /// </summary>
    internal static (string DeviceId, string PublicKey) NewDevice()
    {
        using var key = Key.Create(SignatureAlgorithm.Ed25519);
        var raw = key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
        return ("device_" + Base64Url.EncodeToString(SHA256.HashData(raw).AsSpan(0, 18)), Base64Url.EncodeToString(raw));
    }

    private Task<(ClientWebSocket? Socket, HttpStatusCode Status)> TryConnectAsync(string query) => TryConnectAsync(_server, _identity.AgentId, query);

    /// <summary>
    /// CollectHttpResponseDetails keeps the handshake's status code readable even when the upgrade
    /// is refused, so callers can tell a 403 from other failures.
    /// </summary>
    private static async Task<(ClientWebSocket? Socket, HttpStatusCode Status)> TryConnectAsync(WebApplication server, string agentId, string query)
    {
        var socket = new ClientWebSocket { Options = { CollectHttpResponseDetails = true } };
        var uri = new Uri(server.Urls.First().Replace("http:", "ws:") + $"/v1/rendezvous/{agentId}?role=client&{query}");
        try { await socket.ConnectAsync(uri, default); return (socket, socket.HttpStatusCode); }
        catch (WebSocketException) { socket.Dispose(); return (null, socket.HttpStatusCode); }
    }

    /// <summary>The server holds the agent's socket a moment after its upgrade, so early refusals are retried.</summary>
    private Task<ClientWebSocket> ClientAsync(string query) => ClientAsync(_server, _identity.AgentId, query);

    /// <summary>
    /// Retries every 50 ms and fails after 600 refusals, about 30 s in all.
    /// </summary>
    internal static async Task<ClientWebSocket> ClientAsync(WebApplication server, string agentId, string query)
    {
        for (var attempt = 0; ; attempt++)
        {
            var (socket, _) = await TryConnectAsync(server, agentId, query);
            if (socket is not null) return socket;
            Assert.True(attempt < 600, "The client was not let in.");
            await Task.Delay(50);
        }
    }

    internal static async Task<JsonElement> ReceiveAsync(ClientWebSocket socket)
    {
        // Fragments are appended at the running offset until EndOfMessage, so one message must fit
        // in 256 KiB.
        var buffer = new byte[256 * 1024];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var received = 0;
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer.AsMemory(received), timeout.Token);
            received += result.Count;
            if (result.EndOfMessage) break;
        }
        // Clone detaches the element from the JsonDocument so it remains usable after the method
        // returns.
        return JsonDocument.Parse(buffer.AsMemory(0, received)).RootElement.Clone();
    }

    [Fact]
    public async Task PairingClientGetsASignedGrantAndIsTrusted()
    {
        var qr = await _signaling.CreatePairingAsync(default);
        Assert.StartsWith("pair_", qr.PairingSecret);
        // The pairing expires about two minutes out; the 100 to 120 s range leaves room for clock
        // and test delay.
        Assert.InRange(qr.ExpiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 100, 120);
        Assert.Equal((_identity.AgentId, _peer.DtlsFingerprint), (qr.AgentId, qr.DtlsFingerprint));

        var (deviceId, publicKey) = NewDevice();
        // The stored set below shows the agent adds View, keeps pointer and filesystem, and does
        // not keep inputmouse.
        using var client = await ClientAsync($"deviceId={deviceId}&secret={qr.PairingSecret}&devicePublicKey={publicKey}&permissions=pointer,filesystem,inputmouse");
        var grant = await ReceiveAsync(client);
        Assert.Equal("pairing.grant", grant.GetProperty("type").GetString());
        // The grant's signature is checked over the decoded payload bytes with the agent's own
        // public key.
        Assert.True(IdentityKeyStore.Verify(_identity.PublicKey,
            Base64Url.DecodeFromChars(grant.GetProperty("payload").GetString()!), Base64Url.DecodeFromChars(grant.GetProperty("signature").GetString()!)));
        var device = Assert.Single(_trusted.Load());
        Assert.Equal((deviceId, publicKey, false), (device.DeviceId, device.Ed25519PublicKey, device.Revoked));
        Assert.True(device.Permissions.SetEquals([DevicePermission.View, DevicePermission.Pointer, DevicePermission.Filesystem]));

        // A device id that is not derived from the presented key ends the agent's connection unpaired.
        var again = await _signaling.CreatePairingAsync(default);
        // A fresh device id paired with the earlier key, which does not hash to that id.
        using var impostor = await ClientAsync($"deviceId={NewDevice().DeviceId}&secret={again.PairingSecret}&devicePublicKey={publicKey}&permissions=pointer");
        // The rejection surfaces as RunAsync faulting with InvalidDataException, and the trusted
        // store stays at one device.
        await Assert.ThrowsAsync<InvalidDataException>(() => _run.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Single(_trusted.Load());
    }

    [Fact]
    public async Task SessionClientGetsTheOfferAndLeavingRaisesPeerLeft()
    {
        var ready = new TaskCompletionSource<string>();
        var left = new TaskCompletionSource<string>();
        _signaling.PeerReady += (_, peer) => ready.TrySetResult(peer);
        _signaling.PeerLeft += (_, peer) => left.TrySetResult(peer);

        using var client = await ClientAsync($"deviceId={NewDevice().DeviceId}");
        var offer = await ReceiveAsync(client);
        Assert.Equal("signal.offer", offer.GetProperty("type").GetString());
        // The offer carries the agent's DTLS fingerprint line, letting the client pin the session.
        Assert.Contains("a=fingerprint:" + _peer.DtlsFingerprint + "\r\n", offer.GetProperty("sdp").GetString());

        // A minimal answer SDP with one video section and its own fingerprint.
        var answer = "v=0\r\no=- 1 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\nm=video 9 UDP/TLS/RTP/SAVPF 96\r\na=fingerprint:sha-256 AB:CD\r\n";
        await client.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { type = "signal.answer", sdp = answer }), WebSocketMessageType.Text, true, default);
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", default);
        // peer.left comes after the answer, so it is raised only if the answer was applied.
        Assert.Equal(await ready.Task, await left.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        // A client leaving keeps the agent's signaling loop running.
        Assert.False(_run.IsCompleted);
    }

    [Fact]
    public async Task RevokedDeviceIsRefusedItsNextConnection()
    {
        var (deviceId, publicKey) = NewDevice();
        // The device is saved as trusted and then revoked, so only the revoked list can keep it
        // out.
        _trusted.Save([new TrustedDevice(deviceId, "Phone", publicKey, [DevicePermission.View], DateTimeOffset.UtcNow, false)]);
        _trusted.Revoke(deviceId);

        // The agent sends its revoked list every 5 s; until it arrives the device still gets in.
        var status = HttpStatusCode.SwitchingProtocols;
        // Up to 150 attempts 200 ms apart, about 30 s; sockets that still get in are closed before
        // the next try.
        for (var attempt = 0; attempt < 150 && status != HttpStatusCode.Forbidden; attempt++)
        {
            var (socket, code) = await TryConnectAsync($"deviceId={deviceId}");
            status = code;
            if (socket is not null) await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "again", default);
            await Task.Delay(200);
        }
        Assert.Equal(HttpStatusCode.Forbidden, status);
        (await ClientAsync($"deviceId={NewDevice().DeviceId}")).Dispose();
    }
}
