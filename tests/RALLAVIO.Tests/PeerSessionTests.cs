using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using RALLAVIO.Core.Transport;
using SIPSorcery.Net;

namespace RALLAVIO.Tests;

public sealed class PeerSessionTests
{
    internal static DtlsCertificateMaterial Generate()
    {
        var (certificate, key) = DtlsUtils.CreateSelfSignedTlsCert(new BcTlsCrypto());
        return DtlsCertificateMaterial.FromGenerated(certificate, key);
    }

    [Fact]
    public void StoredCertificateKeepsItsFingerprintAcrossStarts()
    {
        // Stored once and loaded on two starts, as the agent does through its secret store.
        var stored = Generate().Export();
        using var first = new SipsorceryPeerSession(DtlsCertificateMaterial.TryImport(stored)!);
        using var second = new SipsorceryPeerSession(DtlsCertificateMaterial.TryImport(stored)!);
        using var other = new SipsorceryPeerSession(Generate());

        Assert.Equal(first.DtlsFingerprint, second.DtlsFingerprint);
        Assert.NotEqual(first.DtlsFingerprint, other.DtlsFingerprint);
        // A stored blob whose framing holds but whose certificate bytes are corrupt is no identity.
        var corrupt = (byte[])stored.Clone();
        corrupt[13] ^= 0xff;
        Assert.Null(DtlsCertificateMaterial.TryImport(corrupt));
        stored.AsSpan(8, BitConverter.ToInt32(stored, 4)).Clear();
        Assert.Null(DtlsCertificateMaterial.TryImport(stored));
    }

    [Fact]
    public async Task RefusedAnswerIsInvalidData()
    {
        using var session = new SipsorceryPeerSession(Generate());
        await session.InitializeAsync(CancellationToken.None);
        await session.CreateOfferAsync(CancellationToken.None);

        // Without a DTLS fingerprint the peer connection cannot take the answer.
        await Assert.ThrowsAsync<InvalidDataException>(() => session.ApplyAnswerAsync(
            "v=0\r\no=- 1 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\nm=video 9 UDP/TLS/RTP/SAVPF 96\r\n", CancellationToken.None));
    }
}
