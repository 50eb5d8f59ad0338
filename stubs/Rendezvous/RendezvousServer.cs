// Stand-in for the cloud rendezvous server, which can't be had here. It does the real work the
// agent relies on: signed pairing registration with one-time secrets, an agent WebSocket that gets
// TURN credentials and reports revoked devices, and clients that pair or relay session signaling.
using System.Buffers.Text;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NSec.Cryptography;

namespace RALLAVIO.Rendezvous;

/// <summary>Builds the server; Program runs it, tests start it with --urls http://127.0.0.1:0.</summary>
public static class RendezvousServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var hub = new RendezvousHub(app.Lifetime.ApplicationStopping);
        app.UseWebSockets();
        app.MapPost("/v1/pairing", hub.Pair);
        app.Map("/v1/rendezvous/{agentId}", hub.ConnectAsync);
        return app;
    }
}

/// <summary>The fields of POST /v1/pairing the server checks; the rest of the body is ignored.</summary>
internal sealed record PairingRequest(string? AgentId, string? PublicKey, long Timestamp, string? Nonce, string? Signature);

/// <summary>All agents' state under one lock; sockets are only used outside it.</summary>
internal sealed class RendezvousHub(CancellationToken stopping)
{
    private const long ClockSkewSeconds = 300, PairingSeconds = 120, TurnSeconds = 3600;

    private sealed class AgentState
    {
        public AgentLink? Agent;
        public (string Value, long ExpiresAt)? Secret;
        public HashSet<string> Revoked = [];
    }

    private readonly Lock _gate = new();
    private readonly Dictionary<string, AgentState> _agents = [];
    private readonly Dictionary<string, long> _nonces = [];
    private readonly byte[] _turnSecret = RandomNumberGenerator.GetBytes(32);

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public IResult Pair(PairingRequest request)
    {
        if (!Authentic(request.AgentId, request.PublicKey, request.Timestamp, request.Nonce, request.Signature))
            return Results.Unauthorized();
        var secret = "pair_" + Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var expiresAt = Now + PairingSeconds;
        // A newer secret replaces the older one.
        lock (_gate) State(request.AgentId!).Secret = (secret, expiresAt);
        return Results.Json(new { secret, expiresAt });
    }

    public async Task<IResult> ConnectAsync(HttpContext context, string agentId)
    {
        var query = context.Request.Query;
        if (!context.WebSockets.IsWebSocketRequest) return Results.BadRequest();
        if (query["role"] == "client") return await ClientAsync(context, agentId, query);
        if (query["role"] != "agent") return Results.BadRequest();
        if (query["agentId"] != agentId || !long.TryParse(query["timestamp"], out var timestamp) ||
            !Authentic(agentId, query["publicKey"], timestamp, query["nonce"], query["signature"]))
            return Results.Unauthorized();
        var agent = new AgentLink(agentId) { Socket = await context.WebSockets.AcceptWebSocketAsync() };
        AgentLink? replaced;
        lock (_gate)
        {
            var state = State(agentId);
            (replaced, state.Agent) = (state.Agent, agent);
        }
        if (replaced is not null) await replaced.CloseAsync(WebSocketCloseStatus.PolicyViolation, "replaced");
        // TURN REST credentials: "expiry:agentId" and its HMAC-SHA1 under the server's secret.
        var username = $"{Now + TurnSeconds}:{agentId}";
        var host = context.Request.Host.Host;
        await agent.SendJsonAsync(new
        {
            type = "turn.credentials",
            urls = new[] { $"turn:{host}:3478?transport=udp", $"turn:{host}:3478?transport=tcp" },
            username,
            credential = Convert.ToBase64String(HMACSHA1.HashData(_turnSecret, Encoding.UTF8.GetBytes(username)))
        });
        while (await agent.ReceiveAsync(stopping) is { } text)
            await FromAgentAsync(agent, text);
        Link?[] clients;
        lock (_gate)
        {
            if (_agents[agentId].Agent == agent) _agents[agentId].Agent = null;
            clients = [agent.Session, agent.Pairing];
        }
        // Clients joined through this socket; with it gone they have no one to talk to.
        foreach (var client in clients.OfType<Link>())
            await client.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "agent left");
        return Results.Empty;
    }

    private async Task FromAgentAsync(AgentLink agent, string text)
    {
        var type = TypeOf(text, out var root);
        if (type == "devices.revoked" && root.TryGetProperty("deviceIds", out var ids) && ids.ValueKind == JsonValueKind.Array)
        {
            lock (_gate) _agents[agent.Id].Revoked = ids.EnumerateArray().Select(id => id.ToString()).ToHashSet();
            return;
        }
        Link? client = null;
        lock (_gate)
        {
            if (type == "signal.offer") client = agent.Session;
            else if (type == "pairing.grant") (client, agent.Pairing) = (agent.Pairing, null);
        }
        if (client is null)
        {
            await agent.SendJsonAsync(new { type = "signal.error", code = type is "signal.offer" or "pairing.grant" ? "no_peer" : "bad_message" });
            return;
        }
        await client.SendTextAsync(text);
        // The grant ends the pairing client's job.
        if (type == "pairing.grant") await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "paired");
    }

    private async Task<IResult> ClientAsync(HttpContext context, string agentId, IQueryCollection query)
    {
        var (deviceId, secret, devicePublicKey) = (query["deviceId"].ToString(), query["secret"].ToString(), query["devicePublicKey"].ToString());
        var permissions = query["permissions"].SelectMany(value => value!.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)).ToArray();
        var pairing = secret.Length > 0;
        if (deviceId.Length == 0 || pairing && devicePublicKey.Length == 0) return Results.BadRequest();
        var client = new Link("peer_" + Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(12)));
        AgentLink agent;
        lock (_gate)
        {
            if (!_agents.TryGetValue(agentId, out var state) || state.Agent is null || state.Revoked.Contains(deviceId))
                return Results.StatusCode(403);
            agent = state.Agent;
            if (pairing && (state.Secret is not { } expected || expected.ExpiresAt <= Now ||
                !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected.Value), Encoding.UTF8.GetBytes(secret))))
                return Results.StatusCode(403);
            // One session and one pairing at a time per agent.
            if ((pairing ? agent.Pairing : agent.Session) is not null) return Results.Conflict();
            if (pairing) (state.Secret, agent.Pairing) = (null, client); // the secret is spent
            else agent.Session = client;
        }
        try
        {
            client.Socket = await context.WebSockets.AcceptWebSocketAsync();
            if (pairing)
            {
                await agent.SendJsonAsync(new { type = "peer.ready", peerId = client.Id, pairing = true });
                await agent.SendJsonAsync(new { type = "pairing.request", deviceId, devicePublicKey, permissions });
            }
            else await agent.SendJsonAsync(new { type = "peer.ready", peerId = client.Id });
            while (await client.ReceiveAsync(stopping) is { } text)
                if (!pairing && TypeOf(text, out _) is "signal.answer" or "signal.ice")
                    await agent.SendTextAsync(text);
            if (!pairing) await agent.SendJsonAsync(new { type = "peer.left", peerId = client.Id });
        }
        finally
        {
            lock (_gate)
            {
                if (agent.Session == client) agent.Session = null;
                if (agent.Pairing == client) agent.Pairing = null;
            }
        }
        return Results.Empty;
    }

    /// <summary>
    /// Checks a signed agent identity: the id derives from the key, the time is near, the Ed25519
    /// signature covers the identity text, and the nonce is new within the time window.
    /// </summary>
    private bool Authentic(string? agentId, string? publicKey, long timestamp, string? nonce, string? signature)
    {
        var now = Now;
        if (agentId is null || publicKey is null || nonce is null || signature is null || Math.Abs(now - timestamp) > ClockSkewSeconds)
            return false;
        byte[] key, signed;
        try { (key, signed) = (Base64UrlDecode(publicKey), Base64UrlDecode(signature)); }
        catch (FormatException) { return false; }
        var text = Encoding.UTF8.GetBytes($"RALLAVIO-SIGNALING-IDENTITY-1\nagent\n{agentId}\n{agentId}\n{timestamp}\n{nonce}");
        if (key.Length != 32 || agentId != "agent_" + Base64Url.EncodeToString(SHA256.HashData(key).AsSpan(0, 18)) ||
            !PublicKey.TryImport(SignatureAlgorithm.Ed25519, key, KeyBlobFormat.RawPublicKey, out var verifier) ||
            !SignatureAlgorithm.Ed25519.Verify(verifier!, text, signed))
            return false;
        lock (_gate)
        {
            foreach (var seen in _nonces.Where(seen => now - seen.Value > ClockSkewSeconds).ToList()) _nonces.Remove(seen.Key);
            return _nonces.TryAdd(agentId + "\n" + nonce, timestamp);
        }
    }

    private AgentState State(string agentId) => _agents.TryGetValue(agentId, out var state) ? state : _agents[agentId] = new();

    private static string? TypeOf(string text, out JsonElement root)
    {
        try { root = JsonSerializer.Deserialize<JsonElement>(text); }
        catch (JsonException) { root = default; }
        return root.ValueKind == JsonValueKind.Object && root.TryGetProperty("type", out var type) ? type.ToString() : null;
    }

    private static byte[] Base64UrlDecode(string value) =>
        Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));
}
