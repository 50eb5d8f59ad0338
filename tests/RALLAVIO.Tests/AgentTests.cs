/*
 * Runs the session host as its own dotnet process and checks it against an in-process rendezvous
 * server, then tests the media controller directly. StartAgent launches the SessionHost assembly
 * with standard output redirected. The first test runs it without arguments and expects exit code
 * 2. It then starts the agent against a loopback rendezvous server, reads its log until it reports
 * a connection, and joins as a client using the printed agent id. The offer it receives must carry
 * the printed fingerprint. The second test builds a controller over a fresh peer session.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using RALLAVIO.Core.Transport;
using RALLAVIO.Rendezvous;
using RALLAVIO.SessionHost;

namespace RALLAVIO.Tests;

/// <summary>
/// The agent program: its start as its own process, against the rendezvous stand-in, and the
/// media controller as the start creates it.
/// </summary>
[Collection("Tray pipe")]
public sealed class AgentTests
{
    /// <summary>
    /// Only standard output is redirected, so a caller that waits on the child must keep reading
    /// it.
    /// </summary>
    private static Process StartAgent(params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        // The assembly is looked up beside the test assembly, so it must be copied into the test
        // output folder.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RALLAVIO.SessionHost.dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return Process.Start(start)!;
    }

    [Fact]
    public async Task AgentOffersASessionClientTheFingerprintItPrinted()
    {
        using (var usage = StartAgent())
        {
            // The run without arguments must end by itself within 30 seconds.
            await usage.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(2, usage.ExitCode);
        }
        var folder = Directory.CreateTempSubdirectory("rallavio-agent-").FullName;
        // Port 0 lets the system pick a free port; server.Urls then reports the bound address
        // handed to the agent.
        await using var server = RendezvousServer.Create(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        using var agent = StartAgent("--rendezvous", server.Urls.First(), "--data", folder);
        try
        {
            // "HH:mm:ss info agent.start: <agent id> fingerprint <fingerprint>" comes before the connection.
            Match start = Match.Empty;
            // Reading stops at the connected status line or at end of output (a null line). Each
            // read is bounded by 30 seconds, and the last start line seen wins.
            while (await agent.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)) is { } line &&
                !line.EndsWith("signaling.status: connected", StringComparison.Ordinal))
                if (Regex.Match(line, "agent.start: (\\S+) fingerprint (.+)$") is { Success: true } found) start = found;
            // If no start line came before the loop ended, start is still Match.Empty and this
            // fails.
            Assert.True(start.Success, "The agent did not start and connect.");

            // Group 1 (the agent id) addresses the agent; group 2 (the fingerprint) is checked in
            // the offer.
            using var client = await SignalingTests.ClientAsync(server, start.Groups[1].Value, $"deviceId={SignalingTests.NewDevice().DeviceId}");
            var offer = await SignalingTests.ReceiveAsync(client);
            Assert.Equal("signal.offer", offer.GetProperty("type").GetString());
            // The whole a=fingerprint attribute, ending in CRLF, must match.
            Assert.Contains("a=fingerprint:" + start.Groups[2].Value + "\r\n", offer.GetProperty("sdp").GetString());
        }
        finally
        {
            // The agent must be gone before its data folder is deleted.
            agent.Kill(entireProcessTree: true);
            await agent.WaitForExitAsync();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task ControllerRefusesBadQualityChangesAndStillStops()
    {
        using var peer = new SipsorceryPeerSession(PeerSessionTests.Generate());
        await using var controller = new WindowsMediaSessionController(peer);

        // An unknown quality name is rejected as invalid data before the missing session is
        // noticed. A valid name reaches the session check instead.
        await Assert.ThrowsAsync<InvalidDataException>(() => controller.SetQualityAsync("ultra", default).AsTask());
        // No session has started, so there is nothing to reconfigure.
        await Assert.ThrowsAsync<InvalidOperationException>(() => controller.SetQualityAsync("sharp", default).AsTask());
        await controller.StopAsync(default).AsTask().WaitAsync(TimeSpan.FromSeconds(30));
    }
}
