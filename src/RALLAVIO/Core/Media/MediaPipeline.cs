/*
 * Drives one video stream: captured frames pass a rate governor, are encoded, and non-null results
 * go to a sink. StartAsync must run before frames flow; key-frame requests from any thread carry
 * over to the next frame that passes the governor, and DisposeAsync signals in-flight work to stop
 * before tearing down capture and encoder.
 */
using RALLAVIO.Core.Capture;

namespace RALLAVIO.Core.Media;

public sealed record VideoEncoderSettings(
    VideoCodec Codec,
    int Width,
    int Height,
    int FramesPerSecond,
    int BitrateKbps,
    bool HardwareRequired,
    bool LowLatency = true,
    int BFrames = 0,
    bool HdrToSdr = true);

public sealed record EncodedVideoFrame(
    long Sequence,
    DateTimeOffset CapturedAt,
    VideoCodec Codec,
    ReadOnlyMemory<byte> AnnexB,
    uint RtpDuration,
    bool IsKeyFrame);

public sealed class MediaPipeline : IAsyncDisposable
{
    private readonly ICaptureSource _capture;
    private readonly IVideoEncoder _encoder;
    private readonly IEncodedVideoSink _sink;
    private readonly FrameRateGovernor _governor;
    private readonly CancellationTokenSource _stop = new();
    private int _forceKeyFrame;

    public MediaPipeline(ICaptureSource capture, IVideoEncoder encoder, IEncodedVideoSink sink, FrameRateGovernor governor)
    {
        _capture = capture;
        _encoder = encoder;
        _sink = sink;
        _governor = governor;
    }

    public async ValueTask StartAsync(VideoEncoderSettings settings, CancellationToken cancellationToken)
    {
        // The encoder is configured before subscribing and starting capture, so no frame reaches
        // EncodeAsync unconfigured.
        await _encoder.ConfigureAsync(settings, cancellationToken).ConfigureAwait(false);
        _capture.FrameReady += OnFrameAsync;
        await _capture.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    public void RequestKeyFrame() => Interlocked.Exchange(ref _forceKeyFrame, 1);

    private async ValueTask OnFrameAsync(CapturedFrame frame)
    {
        if (!_governor.ShouldSend(frame))
        {
            return;
        }

        // Atomic read-and-clear: several requests before one frame collapse into one forced key
        // frame, and frames the governor drops do not consume it.
        bool forced = Interlocked.Exchange(ref _forceKeyFrame, 0) != 0;
        EncodedVideoFrame? encoded = await _encoder.EncodeAsync(frame, forced, _stop.Token).ConfigureAwait(false);
        if (encoded is not null)
        {
            await _sink.SendAsync(encoded, _stop.Token).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so pending encode and send calls stop; the token source is disposed last,
        // once nothing else uses its token.
        await _stop.CancelAsync().ConfigureAwait(false);
        _capture.FrameReady -= OnFrameAsync;
        await _capture.StopAsync(CancellationToken.None).ConfigureAwait(false);
        await _capture.DisposeAsync().ConfigureAwait(false);
        await _encoder.DisposeAsync().ConfigureAwait(false);
        _stop.Dispose();
    }
}
