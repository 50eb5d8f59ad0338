/*
 * Parses a UTF-8 JSON update manifest and checks its Ed25519 signature before building any typed
 * result. The key comes from the dictionary given to the constructor, looked up by the manifest's
 * keyId. The signed bytes are the manifest with its "signature" member removed, rewritten by
 * ProtocolJson.Canonicalize. The signer must produce that same canonical form, or verification
 * fails. Release entries, channel and timestamp are read only after IdentityKeyStore.Verify
 * accepts the signature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using RALLAVIO.Protocol;
using RALLAVIO.Core.Security;

namespace RALLAVIO.Core.Updates;

public sealed record UpdateArtifact(
    string Platform,
    string Arch,
    string Version,
    Uri Url,
    string Sha256,
    long Size,
    Uri? NotesUrl);

public sealed record VerifiedUpdateManifest(
    string Channel,
    DateTimeOffset GeneratedAt,
    IReadOnlyList<UpdateArtifact> Releases,
    string KeyId);

public sealed class SignedManifestVerifier
{
    private readonly IReadOnlyDictionary<string, byte[]> _trustedPublicKeys;
    public SignedManifestVerifier(IReadOnlyDictionary<string, byte[]> trustedPublicKeys)
    { _trustedPublicKeys = trustedPublicKeys; }

    public VerifiedUpdateManifest Verify(ReadOnlySpan<byte> utf8)
    {
        var root = JsonNode.Parse(utf8) ?? throw new InvalidDataException("Update manifest is empty.");
        var signature = root["signature"]?.AsObject() ?? throw new InvalidDataException("Update signature is missing.");
        if (signature["algorithm"]?.GetValue<string>() != "Ed25519") throw new InvalidDataException("Unsupported update signature algorithm.");
        var keyId = signature["keyId"]?.GetValue<string>() ?? throw new InvalidDataException("Update key id is missing.");
        var value = signature["value"]?.GetValue<string>() ?? throw new InvalidDataException("Update signature is missing.");
        // The signature text is decoded before the key lookup, so malformed base64url throws
        // FormatException even when the keyId is unknown.
        var signatureBytes = DecodeBase64Url(value);
        if (!_trustedPublicKeys.TryGetValue(keyId, out var trustedPublicKey)) throw new InvalidDataException("Update manifest uses an untrusted key.");
        // The signature member is removed from a deep copy, so the releases, channel and timestamp
        // read from root afterwards come from the unmodified parse.
        var unsigned = root.DeepClone().AsObject();
        unsigned.Remove("signature");
        // Canonicalizing sorts object keys ordinally. Key order in the received file therefore
        // does not matter, but any changed value or added member does.
        var canonical = Encoding.UTF8.GetBytes(ProtocolJson.Canonicalize(unsigned.ToJsonString()));
        if (!IdentityKeyStore.Verify(trustedPublicKey, canonical, signatureBytes)) throw new CryptographicException("Update manifest signature is invalid.");
        // A manifest with no "releases" member yields an empty list. A null array entry throws,
        // and a missing required field throws from its null-forgiving access.
        var releases = root["releases"]?.AsArray().Select(node =>
        {
            var release = node?.AsObject() ?? throw new InvalidDataException("Malformed update release.");
            return new UpdateArtifact(
                release["platform"]!.GetValue<string>(),
                release["arch"]!.GetValue<string>(),
                release["version"]!.GetValue<string>(),
                new Uri(release["url"]!.GetValue<string>()),
                release["sha256"]!.GetValue<string>(),
                release["size"]!.GetValue<long>(),
                release["notesUrl"] is { } notes ? new Uri(notes.GetValue<string>()) : null);
        }).ToArray() ?? Array.Empty<UpdateArtifact>();
        return new VerifiedUpdateManifest(
            root["channel"]!.GetValue<string>(),
            DateTimeOffset.Parse(root["generatedAt"]!.GetValue<string>(), CultureInfo.InvariantCulture),
            releases,
            keyId);
    }

    private static byte[] DecodeBase64Url(string value)
    {
        // Padding is restored from the length: 22 characters get (4 - 2) % 4 = 2 '=' signs, and 24
        // get 0. A length of 4n+1 gets 3, which FromBase64String rejects.
        var padded = value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4);
        return Convert.FromBase64String(padded);
    }
}
