using RALLAVIO.Core.Transport;
using SIPSorcery.Net;

namespace RALLAVIO.Tests;

public sealed class PeerSessionTests
{
    private static DtlsCertificateMaterial Generate()
    {
        var (certificate, key) = DtlsUtils.CreateSelfSignedTlsCert();
        return DtlsCertificateMaterial.FromGenerated(certificate, key);
    }

    [Fact]
    public async Task OfferCarriesTheFingerprintOfTheStoredCertificate()
    {
        // Stored once and loaded on two starts, as the agent does through its secret store.
        var stored = Generate().Export();
        using var first = new SipsorceryPeerSession(DtlsCertificateMaterial.TryImport(stored)!);
        using var second = new SipsorceryPeerSession(DtlsCertificateMaterial.TryImport(stored)!);
        await first.InitializeAsync(CancellationToken.None);

        var offer = await first.CreateOfferAsync(CancellationToken.None);

        Assert.Matches("^sha-256 ([0-9A-F]{2}:){31}[0-9A-F]{2}$", first.DtlsFingerprint);
        Assert.Contains("a=fingerprint:" + first.DtlsFingerprint + "\r\n", offer);
        Assert.Contains("H264/90000", offer);
        Assert.Contains("webrtc-datachannel", offer);
        Assert.Equal(first.DtlsFingerprint, second.DtlsFingerprint);
        Assert.NotEqual(first.DtlsFingerprint, new SipsorceryPeerSession(Generate()).DtlsFingerprint);
    }

    [Fact]
    public async Task MalformedAnswerAndCandidateAreRefused()
    {
        using var session = new SipsorceryPeerSession(Generate());
        await session.InitializeAsync(CancellationToken.None);
        await session.CreateOfferAsync(CancellationToken.None);
        const string answer = "v=0\r\no=- 1 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\nm=video 9 UDP/TLS/RTP/SAVPF 96\r\n";

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            session.ApplyAnswerAsync(answer, CancellationToken.None));
        await Assert.ThrowsAsync<FormatException>(() =>
            session.AddRemoteIceCandidateAsync("1 1 udp 2122260223 192.0.2.1", "0", 0, CancellationToken.None));

        // The same answer with a fingerprint, and a whole candidate line, are taken.
        await session.ApplyAnswerAsync(answer + "a=fingerprint:sha-256 AB:CD\r\n", CancellationToken.None);
        await session.AddRemoteIceCandidateAsync(
            "candidate:1 1 udp 2122260223 192.0.2.1 54321 typ host", "0", 0, CancellationToken.None);
    }
}
