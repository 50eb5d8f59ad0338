// Stand-in for SIPSorcery's RTCDataChannel (the SIPSorcery package is not served here). There is
// no network here, so no SCTP association forms: a channel stays connecting, never opens, and no
// message ever arrives on it.
using System.Text;

namespace SIPSorcery.Net;

public enum RTCDataChannelState
{
    connecting,
    open,
    closing,
    closed
}

public enum DataChannelPayloadProtocols : uint
{
    WebRTC_String = 51,
    WebRTC_Binary = 53
}

public delegate void OnDataChannelMessageDelegate(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data);

public class RTCDataChannelInit
{
    public bool? ordered { get; set; }
    public ushort? maxRetransmits { get; set; }
}

public class RTCDataChannel
{
    /// <summary>
    /// The a=max-message-size the offer announces; larger sends are refused.
    /// </summary>
    internal const int MaxMessageSize = 262_144;

    /// <summary>
    /// Ordering and retransmits travel in the in-band DCEP open, which needs an association.
    /// </summary>
    internal RTCDataChannel(string label) => this.label = label;

    public string label { get; }
    public RTCDataChannelState readyState { get; internal set; } = RTCDataChannelState.connecting;

#pragma warning disable CS0067 // Nothing arrives without a network.
    public event OnDataChannelMessageDelegate? onmessage;
#pragma warning restore CS0067

    /// <summary>
    /// Refuses oversized text; anything else has no association to travel on and goes nowhere.
    /// </summary>
    public void send(string message)
    {
        if (Encoding.UTF8.GetByteCount(message) > MaxMessageSize)
            throw new ApplicationException($"Data channel {label} message exceeds {MaxMessageSize} bytes.");
    }
}
