/*
 * Tests the update path: a signed release manifest must verify against a known key id, and a
 * downloaded installer must match its declared size and SHA-256 before it is kept. Each test
 * instance gets its own temp folder, which Dispose deletes, and manifests are signed with a
 * DPAPI-backed identity key held there.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RALLAVIO.Core.Security;
using RALLAVIO.Core.Updates;
using RALLAVIO.Protocol;

namespace RALLAVIO.Tests;

public sealed class UpdateTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("rallavio-update-").FullName;

    /// <summary>
    /// Signs the canonical JSON of the manifest before the signature object is added, so
    /// verification succeeds only if the verifier rebuilds the same canonical bytes without that
    /// object.
    /// </summary>
    private JsonObject SignedManifest(IdentityKeyStore signer)
    {
        var manifest = JsonNode.Parse("""
            {"channel":"stable","generatedAt":"2026-12-01T00:00:00Z","releases":[{"platform":"windows-agent","arch":"x64",
            "version":"1.2.0","url":"https://updates.test/setup.exe","sha256":"00","size":1}]}
            """)!.AsObject();
        var signature = signer.Sign(Encoding.UTF8.GetBytes(ProtocolJson.Canonicalize(manifest.ToJsonString())));
        manifest["signature"] = new JsonObject { ["algorithm"] = "Ed25519", ["keyId"] = "release-1", ["value"] = Base64Url.EncodeToString(signature) };
        return manifest;
    }

    [Fact]
    public void ManifestVerifiesOnlyWithTrustedKeyAndUnchangedFields()
    {
        using var signer = new IdentityKeyStore(new DpapiSecretStore(Path.Combine(_folder, "signer.key")));
        // Maps key id release-1 to the signer's public key; any other id is unknown to this
        // verifier.
        var verifier = new SignedManifestVerifier(new Dictionary<string, byte[]> { ["release-1"] = signer.PublicKey });
        var manifest = SignedManifest(signer);
        var verified = verifier.Verify(Encoding.UTF8.GetBytes(manifest.ToJsonString()));
        Assert.Equal("1.2.0", Assert.Single(verified.Releases).Version);

        var changed = (JsonObject)manifest.DeepClone();
        // Changing a signed field keeps the key and algorithm valid, so the failure is a
        // CryptographicException from the signature check.
        changed["channel"] = "beta";
        Assert.Throws<CryptographicException>(() => verifier.Verify(Encoding.UTF8.GetBytes(changed.ToJsonString())));
        var unknownKey = (JsonObject)manifest.DeepClone();
        unknownKey["signature"]!["keyId"] = "release-2";
        Assert.Throws<InvalidDataException>(() => verifier.Verify(Encoding.UTF8.GetBytes(unknownKey.ToJsonString())));
        var otherAlgorithm = (JsonObject)manifest.DeepClone();
        // The algorithm name is matched exactly, so lower-case "ed25519" fails as invalid data.
        otherAlgorithm["signature"]!["algorithm"] = "ed25519";
        Assert.Throws<InvalidDataException>(() => verifier.Verify(Encoding.UTF8.GetBytes(otherAlgorithm.ToJsonString())));
    }

    [Fact]
    public async Task DownloadLandsOnlyWhenSizeAndHashMatch()
    {
        // Random bytes served from a slim app on a loopback port chosen by the OS.
        var installer = RandomNumberGenerator.GetBytes(4096);
        await using var server = WebApplication.CreateSlimBuilder().Build();
        server.Urls.Add("http://127.0.0.1:0");
        server.MapGet("/files/setup.exe", () => Results.Bytes(installer));
        await server.StartAsync();
        var url = new Uri(new Uri(server.Urls.Single()), "/files/setup.exe");
        // The expected hash is upper-case hex of SHA-256 over the served bytes.
        var hash = Convert.ToHexString(SHA256.HashData(installer));
        using var http = new HttpClient();
        var downloader = new UpdateDownloader(http);
        var staging = Path.Combine(_folder, "staging");

        var path = await downloader.DownloadAndVerifyAsync(new UpdateArtifact("windows-agent", "x64", "1.2.0", url, hash, installer.Length, null), staging, default);
        Assert.Equal(installer, await File.ReadAllBytesAsync(path));
        File.Delete(path);

        // A size off by one fails as invalid data, and a hash of 64 zeros fails as a
        // CryptographicException.
        await Assert.ThrowsAsync<InvalidDataException>(async () => await downloader.DownloadAndVerifyAsync(new UpdateArtifact("windows-agent", "x64", "1.2.0", url, hash, installer.Length + 1, null), staging, default));
        await Assert.ThrowsAsync<CryptographicException>(async () => await downloader.DownloadAndVerifyAsync(new UpdateArtifact("windows-agent", "x64", "1.2.0", url, new string('0', 64), installer.Length, null), staging, default));
        // Neither failed download leaves a file at the path of the earlier good one.
        Assert.False(File.Exists(path));
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
