using System.IO.Pipes;
using System.Text.Json;
using RALLAVIO.Core.IPC;
using RALLAVIO.Core.Security;
using RALLAVIO.SessionHost;

namespace RALLAVIO.Tests;

/// <summary>The tests that serve or use the tray pipe share its name, so they never run at once.</summary>
[Collection("Tray pipe")]
public sealed class PairingPipeTests
{
    private static async Task<PairingUiResponse> AskAsync(string json, byte[]? rawFrame = null)
    {
        // Off Windows a client that connects while the server is still closing the previous
        // connection is reset instead of waiting for the next one, so it connects again.
        for (var attempt = 1; ; attempt++)
            try { return await AskOnceAsync(json, rawFrame); }
            catch (IOException) when (attempt < 50) { await Task.Delay(100); }
    }

    private static async Task<PairingUiResponse> AskOnceAsync(string json, byte[]? rawFrame)
    {
        using var pipe = new NamedPipeClientStream(".", PairingUiProtocol.CurrentSessionPipeName(), PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(30_000);
        if (rawFrame is null) await PipeFrameCodec.WriteAsync(pipe, System.Text.Encoding.UTF8.GetBytes(json), default);
        else await pipe.WriteAsync(rawFrame);
        return JsonSerializer.Deserialize<PairingUiResponse>(await PipeFrameCodec.ReadAsync(pipe, default), JsonSerializerOptions.Web)!;
    }

    [Fact]
    public async Task TrayGetsPairingAndTheServerServesTheNextClient()
    {
        var folder = Directory.CreateTempSubdirectory("rallavio-pipe-").FullName;
        using var identity = new IdentityKeyStore(new DpapiSecretStore(Path.Combine(folder, "identity.key")));
        using var pairing = new PairingService(identity);
        using var stop = new CancellationTokenSource();
        var server = new PairingUiServer(_ => ValueTask.FromResult(pairing.Begin("wss://rendezvous.test/", "sha-256 AB")));
        var running = server.RunAsync(stop.Token);

        var created = await AskAsync("""{"type":"pairing.create"}""");
        Assert.True(created.Success);
        Assert.Equal(identity.AgentId, created.Pairing!.AgentId);
        var refused = await AskAsync("""{"type":"pairing.delete"}""");
        Assert.False(refused.Success);
        Assert.Equal("Unsupported tray request.", refused.Error);
        var oversized = await AskAsync("", BitConverter.GetBytes(PipeFrameCodec.MaximumFrameBytes + 1));
        Assert.False(oversized.Success);
        // A tray that leaves before its answer is written costs only its own connection.
        using (var gone = new NamedPipeClientStream(".", PairingUiProtocol.CurrentSessionPipeName(), PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly))
            await gone.ConnectAsync(30_000);
        Assert.True((await AskAsync("""{"type":"pairing.create"}""")).Success);

        stop.Cancel();
        var ending = await Record.ExceptionAsync(() => running.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.True(ending is null or OperationCanceledException, $"The server ended with {ending}");
        Directory.Delete(folder, true);
    }
}
