// Stand-in for the video format types of SIPSorceryMedia.Abstractions, which the SIPSorcery
// package brings along (neither is served here). Only what an H.264 send track needs.
namespace SIPSorceryMedia.Abstractions;

public enum VideoCodecsEnum
{
    H264 = 9
}

public struct VideoFormat
{
    public VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate = 90_000, string? parameters = null)
    {
        Codec = codec;
        FormatID = formatID;
        ClockRate = clockRate;
        Parameters = parameters;
    }

    internal VideoCodecsEnum Codec { get; }
    /// <summary>
    /// The RTP payload type the format is offered under.
    /// </summary>
    internal int FormatID { get; }
    internal int ClockRate { get; }
    /// <summary>
    /// The a=fmtp parameters, e.g. "packetization-mode=1".
    /// </summary>
    internal string? Parameters { get; }
    internal string FormatName => Codec.ToString();
}
