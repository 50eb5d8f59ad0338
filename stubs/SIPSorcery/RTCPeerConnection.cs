// Stand-in for SIPSorcery's RTCPeerConnection (the SIPSorcery package is not served here). It
// builds the offer SDP from its real state (certificate fingerprint, ICE credentials, the tracks
// and data channels added) and checks the answers and candidates it is given. There is no
// network: no ICE pair forms, so video goes nowhere and no RTCP report ever arrives.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.X509;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum RTCSdpType
{
    answer,
    offer
}

public enum SetDescriptionResultEnum
{
    OK = 0,
    NoRemoteMedia = 5,
    Error = 7,
    DtlsFingerprintMissing = 8
}

public enum MediaStreamStatusEnum
{
    SendRecv,
    SendOnly
}

/// <summary>
/// Only the type: no report arrives here, so no media type is ever named.
/// </summary>
public enum SDPMediaTypesEnum
{
}

public class RTCIceServer
{
    public string? urls;
    public string? username;
    public string? credential;
}

public class RTCConfiguration
{
    public List<RTCIceServer>? iceServers;
    public List<RTCCertificate2>? certificates2;
}

public class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}

public class RTCIceCandidateInit
{
    public string? candidate { get; set; }
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
}

public class MediaStreamTrack(VideoFormat format, MediaStreamStatusEnum streamStatus = MediaStreamStatusEnum.SendRecv)
{
    internal VideoFormat Format { get; } = format;
    internal MediaStreamStatusEnum StreamStatus { get; } = streamStatus;
}

public class RTCPeerConnection
{
    private const string IceChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    private readonly List<MediaStreamTrack> _tracks = [];
    private readonly List<RTCDataChannel> _channels = [];
    private readonly string _iceUfrag = RandomNumberGenerator.GetString(IceChars, 8);
    private readonly string _icePwd = RandomNumberGenerator.GetString(IceChars, 24);
    private readonly long _sdpSessionId = RandomNumberGenerator.GetInt32(int.MaxValue);
    private readonly RTCDtlsFingerprint _fingerprint;
    private bool _haveLocalOffer;
    private bool _closed;

    /// <summary>
    /// Signs with the first configured certificate, the one the offer's a=fingerprint names.
    /// </summary>
    public RTCPeerConnection(RTCConfiguration configuration) =>
        _fingerprint = DtlsUtils.Fingerprint(X509CertificateStructure.GetInstance(configuration.certificates2![0].Certificate!.GetEncoded()));

#pragma warning disable CS0067 // No RTCP arrives without a network.
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket>? OnReceiveReport;
#pragma warning restore CS0067

    public void addTrack(MediaStreamTrack track) => _tracks.Add(track);

    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit? init = null)
    {
        var channel = new RTCDataChannel(label);
        _channels.Add(channel);
        return Task.FromResult(channel);
    }

    public RTCSessionDescriptionInit createOffer()
    {
        var media = _tracks.Count + (_channels.Count > 0 ? 1 : 0);
        var sdp = new StringBuilder($"v=0\r\no=- {_sdpSessionId} 0 IN IP4 127.0.0.1\r\ns=sipsorcery\r\nt=0 0\r\n");
        sdp.Append($"a=group:BUNDLE {string.Join(' ', Enumerable.Range(0, media))}\r\n");
        var mid = 0;
        foreach (var track in _tracks)
        {
            var format = track.Format;
            sdp.Append($"m=video 9 UDP/TLS/RTP/SAVP {format.FormatID}\r\n");
            AppendTransport(sdp, mid++);
            sdp.Append($"a=rtcp-mux\r\na=rtpmap:{format.FormatID} {format.FormatName}/{format.ClockRate}\r\n");
            if (format.Parameters is { Length: > 0 } parameters)
                sdp.Append($"a=fmtp:{format.FormatID} {parameters}\r\n");
            sdp.Append($"a={track.StreamStatus.ToString().ToLowerInvariant()}\r\n");
        }
        if (_channels.Count > 0)
        {
            sdp.Append("m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\n");
            AppendTransport(sdp, mid);
            sdp.Append($"a=sctp-port:5000\r\na=max-message-size:{RTCDataChannel.MaxMessageSize}\r\n");
        }
        return new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = sdp.ToString() };
    }

    private void AppendTransport(StringBuilder sdp, int mid) => sdp.Append(
        $"c=IN IP4 0.0.0.0\r\na=ice-ufrag:{_iceUfrag}\r\na=ice-pwd:{_icePwd}\r\n" +
        $"a=fingerprint:{_fingerprint}\r\na=setup:actpass\r\na=mid:{mid}\r\n");

    public Task setLocalDescription(RTCSessionDescriptionInit init)
    {
        if (_closed || string.IsNullOrWhiteSpace(init.sdp))
            throw new InvalidOperationException("No local description can be set.");
        _haveLocalOffer = init.type == RTCSdpType.offer;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Takes an answer to the local offer: SDP text with media lines and a DTLS fingerprint.
    /// </summary>
    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
    {
        if (_closed || !_haveLocalOffer || init.type != RTCSdpType.answer)
            return SetDescriptionResultEnum.Error;
        var lines = init.sdp.Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
        if (lines[0] != "v=0" || !lines.Any(line => line.StartsWith("m=", StringComparison.Ordinal)))
            return SetDescriptionResultEnum.NoRemoteMedia;
        if (!lines.Any(line => line.StartsWith("a=fingerprint:", StringComparison.Ordinal)))
            return SetDescriptionResultEnum.DtlsFingerprintMissing;
        _haveLocalOffer = false;
        return SetDescriptionResultEnum.OK;
    }

    /// <summary>
    /// Takes one "candidate:" attribute line; an empty one marks the end of the candidates.
    /// </summary>
    public void addIceCandidate(RTCIceCandidateInit candidateInit)
    {
        var text = candidateInit.candidate;
        if (string.IsNullOrEmpty(text))
            return;
        // foundation component transport priority address port "typ" type [...]
        var fields = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (!text.StartsWith("candidate:", StringComparison.Ordinal) || fields.Length < 8 || fields[6] != "typ" ||
            !byte.TryParse(fields[1], out _) || !uint.TryParse(fields[3], out _) || !ushort.TryParse(fields[5], out _))
            throw new FormatException($"Not an ICE candidate line: {text}");
        if (_closed)
            throw new InvalidOperationException("The peer connection is closed.");
    }

    /// <summary>
    /// No ICE pair is ever selected here, so there is no destination and the sample is not sent,
    /// as the real session does before it connects.
    /// </summary>
    public void SendVideo(uint durationRtpUnits, byte[] sample) => ArgumentNullException.ThrowIfNull(sample);

    public void close() => _closed = true;
}
