/*
 * Chooses AV1 only when hardware encodes it and the client accepts it, then H.264 from either
 * encoder, and otherwise throws.
 */
namespace RALLAVIO.Core.Media;

public sealed record MediaCapabilities(
    bool HardwareH264,
    bool SoftwareH264,
    bool HardwareAv1,
    IReadOnlySet<VideoCodec> ClientCodecs);

public static class CodecNegotiator
{
    public static VideoCodec Select(MediaCapabilities capabilities)
    {
        if (capabilities.HardwareAv1 &&
            capabilities.ClientCodecs.Contains(VideoCodec.Av1))
        {
            return VideoCodec.Av1;
        }

        if ((capabilities.HardwareH264 || capabilities.SoftwareH264) &&
            capabilities.ClientCodecs.Contains(VideoCodec.H264))
        {
            return VideoCodec.H264;
        }

        // Software AV1 is never chosen, so a client offering only AV1 without hardware reaches
        // this throw.
        throw new NotSupportedException(
            "No common RALLAVIO video codec. H.264 is mandatory.");
    }
}
