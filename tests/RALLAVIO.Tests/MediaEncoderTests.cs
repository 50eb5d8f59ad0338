/*
 * Checks that configuration and start refuse what the media backends cannot do, before any backend
 * work. The encoder rejects bad settings from ConfigureAsync. A capture source over an unavailable
 * backend fails only when started, carrying that backend's message.
 */
using RALLAVIO.Core.Capture;
using RALLAVIO.Core.Media;

namespace RALLAVIO.Tests;

public sealed class MediaEncoderTests
{
    /// <summary>
    /// Every case uses 1280x720 at 30 fps and 4000 kbps without requiring hardware, and varies only
    /// codec, low latency and B-frames.
    /// </summary>
    static VideoEncoderSettings Settings(VideoCodec codec = VideoCodec.H264, bool lowLatency = true, int bFrames = 0) =>
        new(codec, 1280, 720, 30, 4_000, HardwareRequired: false, LowLatency: lowLatency, BFrames: bFrames);

    // Each refusal carries the encoder's own message; had the backend been reached, the backend's
    // own error would surface instead.
    [Theory]
    [InlineData(VideoCodec.H264, true, 2, "no B-frames")]
    [InlineData(VideoCodec.H264, false, 0, "low latency")]
    [InlineData(VideoCodec.Av1, true, 0, "does not support Av1")]
    public async Task ConfigureRefusesUnsupportedSettingsBeforeTheBackend(VideoCodec codec, bool lowLatency, int bFrames, string reason)
    {
        await using var encoder = new MediaFoundationEncoder(new MediaFoundationH264EncoderBackend());
        var error = await Assert.ThrowsAnyAsync<Exception>(() => encoder.ConfigureAsync(Settings(codec, lowLatency, bFrames), default).AsTask());
        // Either exception type passes; the message check below pins which refusal happened.
        Assert.True(error is ArgumentException or NotSupportedException, error.GetType().Name);
        Assert.Contains(reason, error.Message);
    }

    [Fact]
    public async Task NativeCaptureSourceOverUnavailableBackendThrowsPlatformNotSupportedOnStart()
    {
        // Construction succeeds; the unavailable backend is only reported by StartAsync.
        await using var source = new WgcCaptureSource(new CaptureOptions(0, 1280, 720, 30, 3, true), new UnavailableNativeCaptureBackend("no capture here"));
        var error = await Assert.ThrowsAsync<PlatformNotSupportedException>(() => source.StartAsync(default).AsTask());
        Assert.Equal("no capture here", error.Message);
    }
}
