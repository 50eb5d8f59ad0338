using System.Net;
using System.Text.Json;
using Org.BouncyCastle.Asn1.X509;
using RALLAVIO.Core.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace RALLAVIO.Core.Transport;

/// <summary>
/// One WebRTC peer connection at a time: an H.264 video track and one data channel per catalog
/// entry, signed with the agent's stored DTLS certificate so its fingerprint stays the same across
/// starts.
/// </summary>
public sealed class SipsorceryPeerSession : IEncodedVideoSink, IDisposable
{
    /// <summary>
    /// Dynamic RTP payload type for H.264; packetization mode 1 lets large NAL units be fragmented.
    /// </summary>
    private const int H264PayloadType = 96;
    private static readonly TimeSpan ChannelOpenTimeout = TimeSpan.FromSeconds(10);
    private readonly DtlsCertificateMaterial _material;
    private readonly MessageRouter _router = new();
    private readonly Lock _gate = new();
    private RTCPeerConnection? _connection;
    private List<RTCDataChannel> _channels = [];
    private List<RTCIceServer> _iceServers = [];
    private double _rttMs;
    private double _lossPercent;
    private bool _pictureLoss;

    public SipsorceryPeerSession(DtlsCertificateMaterial material)
    {
        _material = material;
        // The same text the offer's a=fingerprint line carries, e.g. "sha-256 AB:CD:...".
        DtlsFingerprint = DtlsUtils.Fingerprint(X509CertificateStructure.GetInstance(material.CertificateDer)).ToString();
    }

    public string DtlsFingerprint { get; }

    /// <summary>
    /// A data channel message that passed MessageRouter; invalid ones are dropped.
    /// </summary>
    public event EventHandler<RoutedMessage>? MessageReceived;

    /// <summary>
    /// Raised when the remote asks for a picture with an RTCP PLI or FIR.
    /// </summary>
    public event Action? KeyFrameRequested;

    /// <summary>
    /// Takes effect at the next InitializeAsync.
    /// </summary>
    public void ConfigureIceServers(string[] urls, string username, string credential)
    {
        var servers = urls.Select(url => new RTCIceServer { urls = url, username = username, credential = credential }).ToList();
        lock (_gate) _iceServers = servers;
    }

    /// <summary>
    /// Closes any current connection and opens a new one with the video track and data channels.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ResetForNewClient();
        List<RTCIceServer> servers;
        lock (_gate) servers = [.. _iceServers];
        var connection = new RTCPeerConnection(new RTCConfiguration
        {
            iceServers = servers,
            certificates2 = [_material.ToRtcCertificate()]
        });
        var channels = new List<RTCDataChannel>();
        try
        {
            connection.addTrack(new MediaStreamTrack(
                new VideoFormat(VideoCodecsEnum.H264, H264PayloadType, 90_000, "packetization-mode=1"),
                MediaStreamStatusEnum.SendOnly));
            foreach (var spec in DataChannelCatalog.All)
            {
                var channel = await connection.createDataChannel(spec.Label, new RTCDataChannelInit
                {
                    ordered = spec.Ordered,
                    maxRetransmits = spec.MaxRetransmits
                }).ConfigureAwait(false);
                channel.onmessage += OnChannelMessage;
                channels.Add(channel);
            }
        }
        catch
        {
            connection.close();
            throw;
        }
        connection.OnReceiveReport += OnReceiveReport;
        lock (_gate)
        {
            _connection = connection;
            _channels = channels;
        }
    }

    public async Task<string> CreateOfferAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var connection = Current();
        var offer = connection.createOffer();
        await connection.setLocalDescription(offer).ConfigureAwait(false);
        return offer.sdp;
    }

    public Task ApplyAnswerAsync(string sdp, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = Current().setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = sdp });
        if (result != SetDescriptionResultEnum.OK)
            throw new InvalidDataException($"The peer connection refused the answer: {result}.");
        return Task.CompletedTask;
    }

    public Task AddRemoteIceCandidateAsync(string candidate, string? sdpMid, ushort? sdpMLineIndex, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Current().addIceCandidate(new RTCIceCandidateInit
        {
            candidate = candidate,
            sdpMid = sdpMid,
            sdpMLineIndex = sdpMLineIndex ?? 0
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Closes the current connection, if any, and forgets its link figures.
    /// </summary>
    public void ResetForNewClient()
    {
        RTCPeerConnection? connection;
        List<RTCDataChannel> channels;
        lock (_gate)
        {
            connection = _connection;
            channels = _channels;
            _connection = null;
            _channels = [];
            _rttMs = 0;
            _lossPercent = 0;
            _pictureLoss = false;
        }
        if (connection is null) return;
        connection.OnReceiveReport -= OnReceiveReport;
        foreach (var channel in channels)
            channel.onmessage -= OnChannelMessage;
        connection.close();
    }

    /// <summary>
    /// SIPSorcery packetizes the Annex B access unit into RTP and advances the RTP timestamp by the
    /// frame's duration. Before ICE connects it has no destination and sends nothing.
    /// </summary>
    public ValueTask SendAsync(EncodedVideoFrame frame, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Current().SendVideo(frame.RtpDuration, frame.AnnexB.ToArray());
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The host starts sending as soon as a peer is announced, before the client has connected, so
    /// the channel of that label is awaited for a while before the send is given up.
    /// </summary>
    public async Task SendTextAsync(string label, string text, CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow + ChannelOpenTimeout;
        while (true)
        {
            RTCDataChannel? channel;
            lock (_gate)
                channel = _channels.FirstOrDefault(item => item.label == label && item.readyState == RTCDataChannelState.open);
            if (channel is not null)
            {
                channel.send(text);
                return;
            }
            if (DateTimeOffset.UtcNow >= deadline)
                throw new InvalidOperationException($"Data channel {label} is not open.");
            await Task.Delay(50, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The latest receiver report figures. SIPSorcery makes no bandwidth estimate, so
    /// TwccEstimatedKbps is 0 (no estimate). The picture loss flag is cleared by each call.
    /// </summary>
    public NetworkFeedback GetMediaMetrics()
    {
        lock (_gate)
        {
            var feedback = new NetworkFeedback(_rttMs, _lossPercent, 0, _pictureLoss);
            _pictureLoss = false;
            return feedback;
        }
    }

    private RTCPeerConnection Current()
    {
        lock (_gate)
            return _connection ?? throw new InvalidOperationException("The peer session is not initialized.");
    }

    private void OnChannelMessage(RTCDataChannel channel, DataChannelPayloadProtocols protocol, byte[] data)
    {
        RoutedMessage message;
        try
        {
            message = _router.Parse(channel.label, data);
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException)
        {
            // An invalid message is dropped; the channel stays open for the next one.
            return;
        }
        MessageReceived?.Invoke(this, message);
    }

    private void OnReceiveReport(IPEndPoint remote, SDPMediaTypesEnum media, RTCPCompoundPacket packet)
    {
        var header = packet.Feedback?.Header;
        var pictureRequested = header is not null && header.PacketType == RTCPReportTypesEnum.PSFB &&
            header.PayloadFeedbackMessageType is PSFBFeedbackTypesEnum.PLI or PSFBFeedbackTypesEnum.FIR;
        // Only the video track sends, so the first report block is about it.
        var sample = packet.ReceiverReport?.ReceptionReports?.FirstOrDefault();
        lock (_gate)
        {
            if (sample is not null)
            {
                // Fraction lost is in 1/256 units: 64 is 25 %.
                _lossPercent = sample.FractionLost * 100.0 / 256.0;
                // RFC 3550 6.4.1: RTT = now - LSR - DLSR in 1/65536 s, "now" on the clock SIPSorcery
                // stamps its sender reports with. LSR 0: no sender report reached the peer yet.
                if (sample.LastSenderReportTimestamp != 0)
                {
                    var units = unchecked(RTCPSession.DateTimeToNtpTimestamp32(DateTime.Now)
                        - sample.LastSenderReportTimestamp - sample.DelaySinceLastSenderReport);
                    // A wrapped (negative) result comes from a clock step and is skipped.
                    if (units < 0x8000_0000)
                        _rttMs = units * 1000.0 / 65_536.0;
                }
            }
            if (pictureRequested) _pictureLoss = true;
        }
        if (pictureRequested) KeyFrameRequested?.Invoke();
    }

    public void Dispose() => ResetForNewClient();
}
