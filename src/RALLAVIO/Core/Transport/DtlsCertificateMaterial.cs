/*
 * Holds a DTLS identity as a DER certificate and a PKCS#8 DER private key, and moves it to and
 * from one byte blob. FromGenerated builds it from a certificate chain and key, and Export writes
 * the blob. TryImport reads the blob back and returns null on malformed input, and
 * ToRtcCertificate parses both parts into the WebRTC certificate type. The blob is a version int,
 * then the length-prefixed certificate, then the length-prefixed key, with every int stored as
 * little-endian 32 bits.
 */
using System.Buffers.Binary;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.X509;
using SIPSorcery.Net;

namespace RALLAVIO.Core.Transport;

/// <summary>
/// WebRTC DTLS identity used for Cloud rendezvous. The blob contains only
/// X.509 DER plus PKCS#8 DER.
/// </summary>
public sealed class DtlsCertificateMaterial
{
    private const int Version = 1;

    private DtlsCertificateMaterial(byte[] certificateDer, byte[] privateKeyDer)
    {
        CertificateDer = certificateDer;
        PrivateKeyDer = privateKeyDer;
    }

    public byte[] CertificateDer { get; }
    public byte[] PrivateKeyDer { get; }

    public static DtlsCertificateMaterial FromGenerated(
        Certificate certificateChain,
        AsymmetricKeyParameter privateKey)
    {
        ArgumentNullException.ThrowIfNull(certificateChain);
        ArgumentNullException.ThrowIfNull(privateKey);
        // Only the first certificate of the chain is kept.
        var cert = certificateChain.GetCertificateAt(0).GetEncoded();
        var key = PrivateKeyInfoFactory.CreatePrivateKeyInfo(privateKey).GetDerEncoded();
        return new DtlsCertificateMaterial(cert, key);
    }

    public byte[] Export()
    {
        // Blob size is three 4-byte ints plus both DER lengths, so a 500-byte certificate and a
        // 100-byte key give 612 bytes.
        var blob = new byte[4 + 4 + CertificateDer.Length + 4 + PrivateKeyDer.Length];
        var offset = 0;
        BinaryPrimitives.WriteInt32LittleEndian(blob.AsSpan(offset), Version);
        offset += 4;
        BinaryPrimitives.WriteInt32LittleEndian(blob.AsSpan(offset), CertificateDer.Length);
        offset += 4;
        CertificateDer.CopyTo(blob.AsSpan(offset));
        offset += CertificateDer.Length;
        BinaryPrimitives.WriteInt32LittleEndian(blob.AsSpan(offset), PrivateKeyDer.Length);
        offset += 4;
        PrivateKeyDer.CopyTo(blob.AsSpan(offset));
        return blob;
    }

    public static DtlsCertificateMaterial? TryImport(byte[]? blob)
    {
        // Twelve bytes is the room for the version and the two length fields with empty bodies.
        if (blob is null || blob.Length < 12) return null;
        var offset = 0;
        if (BinaryPrimitives.ReadInt32LittleEndian(blob.AsSpan(offset)) != Version)
            return null;
        offset += 4;
        var certLength = BinaryPrimitives.ReadInt32LittleEndian(blob.AsSpan(offset));
        offset += 4;
        // The check reserves 4 bytes after the certificate for the key length field.
        if (certLength <= 0 || offset + certLength + 4 > blob.Length) return null;
        var cert = blob.AsSpan(offset, certLength).ToArray();
        offset += certLength;
        var keyLength = BinaryPrimitives.ReadInt32LittleEndian(blob.AsSpan(offset));
        offset += 4;
        // The key must end exactly at the blob's end, so any trailing bytes make the import fail.
        if (keyLength <= 0 || offset + keyLength != blob.Length) return null;
        var key = blob.AsSpan(offset, keyLength).ToArray();
        try
        {
            // Both parsers run only to reject corrupt DER here, so ToRtcCertificate does not throw
            // later; bytes that hold no certificate at all give null.
            if (new X509CertificateParser().ReadCertificate(cert) is null) return null;
            _ = PrivateKeyFactory.CreateKey(key);
        }
        catch (Exception exception)
            when (exception is IOException
                or InvalidCastException
                or ArgumentException
                or SecurityUtilityException
                or CertificateException)
        {
            return null;
        }
        return new DtlsCertificateMaterial(cert, key);
    }

    /// <summary>
    /// The same two parses run in TryImport, which turns their failure into null.
    /// </summary>
    public RTCCertificate2 ToRtcCertificate() => new()
    {
        Certificate = new X509CertificateParser().ReadCertificate(CertificateDer),
        PrivateKey = PrivateKeyFactory.CreateKey(PrivateKeyDer)
    };
}
