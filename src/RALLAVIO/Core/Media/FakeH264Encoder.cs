/*
 * Encodes H.264 in name only: each captured frame becomes a tiny payload carrying the frame's
 * sequence number. ConfigureAsync must run first, because it stores the settings that EncodeAsync
 * reads for frame duration and that SetBitrateAsync replaces; both throw InvalidOperationException
 * until then.
 */
using RALLAVIO.Core.Capture;

namespace RALLAVIO.Core.Media;

public sealed class FakeH264Encoder : IVideoEncoder
{
    /// <summary>
    /// Null until ConfigureAsync succeeds; a rejected configuration leaves any earlier settings in
    /// place.
    /// </summary>
    private VideoEncoderSettings? _settings;

    public string Name => "fake-h264";
    public bool IsHardwareAccelerated => false;

    public ValueTask ConfigureAsync(
        VideoEncoderSettings settings,
        CancellationToken cancellationToken)
    {
        if (settings.Codec != VideoCodec.H264)
        {
            throw new NotSupportedException(
                "The fake CI encoder supports H.264 only.");
        }

        if (settings.BFrames != 0)
        {
            throw new ArgumentException(
                "RALLAVIO forbids B-frames.",
                nameof(settings));
        }

        _settings = settings;
        return ValueTask.CompletedTask;
    }

    public ValueTask<EncodedVideoFrame> EncodeAsync(
        CapturedFrame frame,
        bool forceKeyFrame,
        CancellationToken cancellationToken)
    {
        var settings = _settings
            ?? throw new InvalidOperationException(
                "Encoder is not configured.");

        // Sequence 1 is always marked as a keyframe, as is any frame the caller forces.
        var keyframe = forceKeyFrame || frame.Sequence == 1;
        var nalType = keyframe ? (byte)0x65 : (byte)0x41;
        // A four-byte start code, then the keyframe or delta header byte, then the sequence most
        // significant byte first, with each cast keeping only the low eight bits of its shifted
        // value.
        var payload = new byte[] { 0, 0, 0, 1, nalType,
            (byte)(frame.Sequence >> 24),
            (byte)(frame.Sequence >> 16),
            (byte)(frame.Sequence >> 8),
            (byte)frame.Sequence };

        // Ticks of a 90,000-per-second clock, so 60 fps gives 1500 and 30 fps gives 3000; Math.Max
        // turns a zero or negative rate into 1.
        var duration = (uint)(90_000 / Math.Max(1, settings.FramesPerSecond));

        return ValueTask.FromResult(
            new EncodedVideoFrame(
                frame.Sequence,
                frame.CapturedAt,
                VideoCodec.H264,
                payload,
                duration,
                keyframe));
    }

    public ValueTask SetBitrateAsync(
        int bitrateKbps,
        CancellationToken cancellationToken)
    {
        if (_settings is null)
        {
            throw new InvalidOperationException(
                "Encoder is not configured.");
        }

        // Only the stored settings change, because payloads do not depend on bitrate.
        _settings = _settings with { BitrateKbps = bitrateKbps };
        return ValueTask.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
