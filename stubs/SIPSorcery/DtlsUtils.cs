// Stand-in for SIPSorcery's DTLS certificate helpers (the SIPSorcery package is not served here).
// CreateSelfSignedTlsCert makes a real self-signed ECDSA P-256 certificate with BouncyCastle, and
// Fingerprint is the SHA-256 digest of a certificate's DER as the SDP a=fingerprint line carries it.
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace SIPSorcery.Net;

/// <summary>
/// A DTLS certificate and its private key, as RTCConfiguration.certificates2 takes them.
/// </summary>
public class RTCCertificate2
{
    public X509Certificate? Certificate;
    public AsymmetricKeyParameter? PrivateKey;
}

public class RTCDtlsFingerprint
{
    private readonly string _text;

    internal RTCDtlsFingerprint(string algorithm, string value) => _text = $"{algorithm} {value.ToUpperInvariant()}";

    /// <summary>
    /// The SDP form, e.g. "sha-256 AB:CD:...".
    /// </summary>
    public override string ToString() => _text;
}

public class DtlsUtils
{
    /// <summary>
    /// The ECDSA certificate the agent asks for; no caller asks for RSA.
    /// </summary>
    public static (Certificate certificate, AsymmetricKeyParameter privateKey) CreateSelfSignedTlsCert(TlsCrypto crypto, bool useRsa = false)
    {
        var random = crypto.SecureRandom;
        var keys = new ECKeyPairGenerator("EC");
        keys.Init(new ECKeyGenerationParameters(X9ObjectIdentifiers.Prime256v1, random));
        var pair = keys.GenerateKeyPair();
        var name = new X509Name("CN=WebRTC");
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(long.MaxValue), random));
        generator.SetIssuerDN(name);
        generator.SetSubjectDN(name);
        // Backdated a day against clock skew; 30 days is the W3C WebRTC validity.
        generator.SetNotBefore(DateTime.UtcNow.Date.AddDays(-1));
        generator.SetNotAfter(DateTime.UtcNow.Date.AddDays(30));
        generator.SetPublicKey(pair.Public);
        var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", pair.Private, random));
        var chain = new Certificate([crypto.CreateCertificate(certificate.GetEncoded())]);
        return (chain, pair.Private);
    }

    public static RTCDtlsFingerprint Fingerprint(X509CertificateStructure certificate) =>
        new("sha-256", BitConverter.ToString(SHA256.HashData(certificate.GetEncoded())).Replace('-', ':'));
}
