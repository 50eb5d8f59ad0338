/*
 * Wraps a Media Foundation encoder backend and checks session rules before configuration reaches
 * it: low-latency mode, no B-frames, a codec the backend supports, and AV1 only on hardware.
 * Encoding, bitrate changes and disposal pass straight through to the backend.
 */
using RALLAVIO.Core.Capture;

namespace RALLAVIO.Core.Media;

public sealed class MediaFoundationEncoder : IVideoEncoder
{
    private IMediaFoundationEncoderBackend _backend;

    public MediaFoundationEncoder(IMediaFoundationEncoderBackend backend)
    {
        _backend = backend;
    }

    public string Name => _backend.TransformName;
    public bool IsHardwareAccelerated => _backend.IsHardwareAccelerated;

    public ValueTask ConfigureAsync(
        VideoEncoderSettings settings,
        CancellationToken cancellationToken)
    {
        // This check comes before the codec check, so bad latency or B-frame settings are reported
        // even for an unsupported codec.
        if (settings.BFrames != 0 || !settings.LowLatency)
        {
            throw new ArgumentException(
                "RALLAVIO requires low latency encoding with no B-frames.");
        }

        if (!_backend.Supports(settings.Codec))
        {
            throw new NotSupportedException(
                $"{_backend.TransformName} does not support {settings.Codec}.");
        }

        // For AV1, codec support is not enough: a software-only backend that supports it is still
        // refused.
        if (settings.Codec == VideoCodec.Av1 &&
            !_backend.IsHardwareAccelerated)
        {
            throw new NotSupportedException(
                "Software AV1 is not enabled in RALLAVIO v1.0.");
        }

        return _backend.ConfigureAsync(settings, cancellationToken);
    }

    public ValueTask<EncodedVideoFrame?> EncodeAsync(
        CapturedFrame frame,
        bool forceKeyFrame,
        CancellationToken cancellationToken)
    {
        // No rules are checked again here, and the backend's result, which may be null, is
        // returned unchanged.
        return _backend.EncodeAsync(frame, forceKeyFrame, cancellationToken);
    }

    public ValueTask SetBitrateAsync(
        int bitrateKbps,
        CancellationToken cancellationToken)
    {
        return _backend.SetBitrateAsync(bitrateKbps, cancellationToken);
    }

    public ValueTask DisposeAsync() => _backend.DisposeAsync();
}
