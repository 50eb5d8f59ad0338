using RALLAVIO.Core.Capture;

namespace RALLAVIO.Core.Media;

/// <summary>
/// Turns captured frames into encoded video. EncodeAsync returns null while the encoder holds the
/// frame and has no output yet.
/// </summary>
public interface IVideoEncoder : IAsyncDisposable
{
    string Name { get; }
    bool IsHardwareAccelerated { get; }
    ValueTask ConfigureAsync(VideoEncoderSettings settings, CancellationToken cancellationToken);
    ValueTask<EncodedVideoFrame?> EncodeAsync(CapturedFrame frame, bool forceKeyFrame, CancellationToken cancellationToken);
    ValueTask SetBitrateAsync(int bitrateKbps, CancellationToken cancellationToken);
}

public interface IEncodedVideoSink
{
    ValueTask SendAsync(EncodedVideoFrame frame, CancellationToken cancellationToken);
}

/// <summary>
/// One Media Foundation transform as MediaFoundationEncoder drives it, after its own checks.
/// </summary>
public interface IMediaFoundationEncoderBackend : IAsyncDisposable
{
    string TransformName { get; }
    bool IsHardwareAccelerated { get; }
    bool Supports(VideoCodec codec);
    ValueTask ConfigureAsync(VideoEncoderSettings settings, CancellationToken cancellationToken);
    ValueTask<EncodedVideoFrame?> EncodeAsync(CapturedFrame frame, bool forceKeyFrame, CancellationToken cancellationToken);
    ValueTask SetBitrateAsync(int bitrateKbps, CancellationToken cancellationToken);
}
