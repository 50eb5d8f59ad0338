/*
 * Tests pairing, the trusted-device store and the agent identity, using files in a per-instance
 * temp folder that Dispose removes. ManualTime lets a test move the clock PairingService reads.
 * Identity opens the same identity.key path each time, so separate calls load one persisted
 * identity.
 */
using System.Buffers.Text;
using System.Text;
using System.Text.Json;
using RALLAVIO.Core.Security;

namespace RALLAVIO.Tests;

public sealed class SecurityTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("rallavio-security-").FullName;

    internal sealed class ManualTime : TimeProvider
    {
        /// <summary>
        /// Starts at the real current time; tests move it forward by assignment.
        /// </summary>
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private IdentityKeyStore Identity() => new(new DpapiSecretStore(Path.Combine(_folder, "identity.key")));

    [Fact]
    public void PairingWindowSignsItsQrAndGrantsOnce()
    {
        using var identity = Identity();
        var time = new ManualTime();
        using var pairing = new PairingService(identity, time);
        var qr = pairing.Begin("wss://rendezvous.test/", "sha-256 AB:CD");
        // The QR signature covers these newline-joined lines: a fixed label, the agent id, the
        // DTLS fingerprint and the ephemeral X25519 key.
        var transcript = Encoding.UTF8.GetBytes($"RALLAVIO-DTLS-FINGERPRINT-1\n{identity.AgentId}\nsha-256 AB:CD\n{qr.EphemeralX25519PublicKey}");
        Assert.True(IdentityKeyStore.Verify(identity.PublicKey, transcript, Base64Url.DecodeFromChars(qr.FingerprintSignature)));

        // InputMouse is requested twice and Filesystem once. The signed payload grants view plus a
        // single inputmouse, so the duplicate and filesystem are dropped.
        var grant = pairing.Complete(qr.PairingSecret!, "device_1", "key", [DevicePermission.InputMouse, DevicePermission.Filesystem, DevicePermission.InputMouse]);
        var payload = Base64Url.DecodeFromChars(grant.Payload);
        Assert.True(IdentityKeyStore.Verify(identity.PublicKey, payload, Base64Url.DecodeFromChars(grant.Signature)));
        var permissions = JsonDocument.Parse(payload).RootElement.GetProperty("permissions").EnumerateArray().Select(p => p.GetString());
        Assert.Equal(["view", "inputmouse"], permissions);
        // The same secret cannot complete a second time.
        Assert.Throws<InvalidOperationException>(() => pairing.Complete(qr.PairingSecret!, "device_1", "key", []));

        var next = pairing.Begin("wss://rendezvous.test/", "sha-256 AB:CD");
        // Starting a new window makes the earlier secret unauthorized.
        Assert.Throws<UnauthorizedAccessException>(() => pairing.Complete(qr.PairingSecret!, "device_2", "key", []));
        // After 121 seconds the newer secret fails too, so a window lasts less than that.
        time.Now += TimeSpan.FromSeconds(121);
        Assert.Throws<InvalidOperationException>(() => pairing.Complete(next.PairingSecret!, "device_2", "key", []));
    }

    [Fact]
    public void TrustedDevicesAndIdentityPersistProtectedOnDisk()
    {
        var path = Path.Combine(_folder, "trusted.bin");
        var store = new TrustedDeviceStore(new DpapiSecretStore(path));
        store.Save([
            new TrustedDevice("device_a", "Phone", "key-a", [DevicePermission.View], DateTimeOffset.UtcNow, false),
            new TrustedDevice("device_b", "Tablet", "key-b", [DevicePermission.View, DevicePermission.Pointer], DateTimeOffset.UtcNow, false)]);
        store.Revoke("device_b");

        // A fresh store over the same file reads the devices back in order, with revocation and
        // permissions kept.
        var loaded = new TrustedDeviceStore(new DpapiSecretStore(path)).Load();
        Assert.Equal([false, true], loaded.Select(device => device.Revoked));
        Assert.Equal([DevicePermission.View, DevicePermission.Pointer], loaded[1].Permissions);
        // The device id never appears as plain UTF-8 text in the file.
        Assert.DoesNotContain("device_a", Encoding.UTF8.GetString(File.ReadAllBytes(path)));

        byte[] signature;
        string agentId;
        // The first identity is disposed before the second opens the file. The id and key survive,
        // so its signature verifies, and changing one byte of the message fails.
        using (var first = Identity()) { signature = first.Sign("hello"u8); agentId = first.AgentId; }
        using var second = Identity();
        Assert.Equal(agentId, second.AgentId);
        Assert.StartsWith("agent_", agentId);
        Assert.True(IdentityKeyStore.Verify(second.PublicKey, "hello"u8, signature));
        Assert.False(IdentityKeyStore.Verify(second.PublicKey, "hellO"u8, signature));
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
