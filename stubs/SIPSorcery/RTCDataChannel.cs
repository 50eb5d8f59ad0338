// Stand-in for SIPSorcery's RTCDataChannel (the SIPSorcery package is not served here). There is
// no network here, so no SCTP association forms: a channel stays connecting, never opens, and no
// message ever arrives on it.

namespace SIPSorcery.Net;

public enum RTCDataChannelState
{
    connecting,
    open
}

/// <summary>
/// Only the type: no message arrives here, so no payload protocol is ever named.
/// </summary>
public enum DataChannelPayloadProtocols : uint
{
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
    /// The a=max-message-size the offer announces.
    /// </summary>
    internal const int MaxMessageSize = 262_144;

    /// <summary>
    /// Ordering and retransmits travel in the in-band DCEP open, which needs an association.
    /// </summary>
    internal RTCDataChannel(string label) => this.label = label;

    public string label { get; set; }
    public RTCDataChannelState readyState { get; internal set; } = RTCDataChannelState.connecting;

#pragma warning disable CS0067 // Nothing arrives without a network.
    public event OnDataChannelMessageDelegate? onmessage;
#pragma warning restore CS0067

    /// <summary>
    /// No channel opens here, so nothing is ever sent.
    /// </summary>
    public void send(string message)
    {
    }
}
