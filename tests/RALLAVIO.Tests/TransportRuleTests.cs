/*
 * Unit tests for the transport rules: envelope checks in the message router, the pause and resume
 * thresholds of the file backpressure gate, rotation and key filtering in the rolling JSON log,
 * console key combo parsing, and the permission gate. Each test builds its own objects, so no
 * state is shared between them.
 */
using System.Text;
using System.Text.Json;
using RALLAVIO.Core.Diagnostics;
using RALLAVIO.Core.Security;
using RALLAVIO.Core.Transport;
using ConsoleKey = RALLAVIO.Core.Actions.ConsoleKey;

namespace RALLAVIO.Tests;

public sealed class TransportRuleTests
{
    /// <summary>
    /// Values are inserted into the JSON without escaping, so test inputs must not contain quotes;
    /// pad adds 'x' characters to grow the message.
    /// </summary>
    static byte[] Envelope(string type, string version = "1.0", string session = "s1", int pad = 0) =>
        Encoding.UTF8.GetBytes($$"""{"type":"{{type}}","protoVersion":"{{version}}","sessionId":"{{session}}","pad":"{{new string('x', pad)}}"}""");

    /// <summary>
    /// Each row expects a substring of the exception message. A 65,536-character pad is rejected
    /// while 65,400 parses, so the size limit lies between those two envelopes.
    /// </summary>
    [Theory]
    [InlineData("video", "input.tap", "1.0", "s1", 0, "Unknown")]
    [InlineData("input-fast", "input.tap", "1.0", "s1", 0, "not valid on input-fast")]
    [InlineData("scene", "input.tap", "1.0", "s1", 0, "not valid on scene")]
    [InlineData("input", "input.tap", "2.0", "s1", 0, "protocol major")]
    [InlineData("input", "input.tap", "1.0", " ", 0, "sessionId")]
    [InlineData("input-fast", "input.cursor", "1.0", "s1", 65_536, "exceeds")]
    public void RouterRejects(string channel, string type, string version, string session, int pad, string reason) =>
        Assert.Contains(reason, Assert.Throws<InvalidDataException>(() => new MessageRouter().Parse(channel, Envelope(type, version, session, pad))).Message);

    [Fact]
    public void RouterParsesAValidEnvelope()
    {
        // Version 1.4 is accepted because only the major number is checked, as the 2.0 row shows;
        // Payload holds the whole envelope, pad included.
        var message = new MessageRouter().Parse("input-fast", Envelope("input.cursor", "1.4", "s9", 65_400));
        Assert.Equal(("input-fast", "input.cursor", "1.4", "s9"), (message.Channel, message.Type, message.ProtoVersion, message.SessionId));
        Assert.Equal(65_400, message.Payload.GetProperty("pad").GetString()!.Length);
    }

    [Fact]
    public async Task BackpressurePausesAtHighAndResumesOnlyAtLow()
    {
        // High mark 100 and low mark 10: 99 passes, 100 pauses, 11 stays paused, and only 10
        // resumes.
        var gate = new FileBackpressure(100, 10);
        gate.Update(99);
        Assert.True(gate.WaitAsync(default).IsCompletedSuccessfully);
        gate.Update(100);
        var waiting = gate.WaitAsync(default).AsTask();
        gate.Update(11);
        Assert.False(waiting.IsCompleted);
        gate.Update(10);
        await waiting.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(gate.WaitAsync(default).IsCompletedSuccessfully);
        // A resume that no writer waited for leaves nothing behind for the next pause.
        gate.Update(100);
        gate.Update(10);
        gate.Update(100);
        // After 100, 10, 100 with no waiter, the resume does not let the next wait through.
        Assert.False(gate.WaitAsync(default).IsCompleted);
    }

    [Fact]
    public async Task LogRotatesToTheRetainedCountAndDropsSensitiveKeys()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // A one-byte limit rotates on every write, so five writes e0 to e4 leave agent.jsonl
            // holding e4, .1 holding e3 and .2 holding e2.
            var log = new RollingJsonLog(directory, "agent", maximumBytes: 1, retainedFiles: 2);
            var properties = new Dictionary<string, object?> { ["contextId"] = 1, ["ClipboardLen"] = 2, ["userPassword"] = "p", ["authToken"] = "t", ["frameNo"] = 3, ["payloadSize"] = 4, ["window"] = "w" };
            for (var i = 0; i < 5; i++) await log.WriteAsync("info", $"e{i}", properties, default);

            Assert.Equal(["agent.jsonl", "agent.jsonl.1", "agent.jsonl.2"], Directory.GetFiles(directory).Select(Path.GetFileName).Order());
            var newest = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "agent.jsonl"))).RootElement;
            Assert.Equal("e4", newest.GetProperty("eventName").GetString());
            // Of the seven properties only window survives; the other six keys are dropped from
            // the record.
            Assert.Equal("""{"window":"w"}""", newest.GetProperty("properties").GetRawText());
            Assert.Contains("\"e2\"", File.ReadAllText(Path.Combine(directory, "agent.jsonl.2")));
        }
        finally { Directory.Delete(directory, true); }
    }

    /// <summary>
    /// Names match in any case; Ctrl+C yields character 0x03, shift+a yields 'A', ctrl+5 keeps '5',
    /// and up has no character. Its control state of 0x118 is the ctrl and shift bits of the other
    /// rows plus 0x100.
    /// </summary>
    [Theory]
    [InlineData("a", 0x41, 'a', 0)]
    [InlineData("Ctrl+C", 0x43, '\x03', 0x08)]
    [InlineData("shift+a", 0x41, 'A', 0x10)]
    [InlineData("ctrl+5", 0x35, '5', 0x08)]
    [InlineData("alt+Enter", 0x0d, '\r', 0x02)]
    [InlineData("ctrl+shift+up", 0x26, '\0', 0x118)]
    public void ConsoleKeyParses(string combo, int virtualKey, char character, int controlState) =>
        Assert.Equal(new ConsoleKey((ushort)virtualKey, character, controlState), ConsoleKey.Parse(combo));

    /// <summary>
    /// An unknown key or modifier name raises ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("f13")]
    [InlineData("super+a")]
    public void ConsoleKeyRejectsUnknownNames(string combo) => Assert.Throws<ArgumentException>(() => ConsoleKey.Parse(combo));

    [Fact]
    public void PermissionGateDemandsGrantedPermissions()
    {
        // Allows answers with a bool, while Demand throws UnauthorizedAccessException for any
        // permission not granted.
        var gate = new PermissionGate(new HashSet<DevicePermission> { DevicePermission.View });
        gate.Demand(DevicePermission.View);
        Assert.False(gate.Allows(DevicePermission.Text));
        Assert.Throws<UnauthorizedAccessException>(() => gate.Demand(DevicePermission.Text));
    }
}
