/*
 * Produces synthetic NV12 frames on a periodic timer so the pipeline can run without a real
 * screen. StartAsync launches a background loop tied to a linked cancellation source, and
 * StopAsync cancels it and waits for it to end. On each tick the loop builds a frame and awaits
 * every FrameReady handler before waiting for the next tick.
 */
using RALLAVIO.Protocol;

namespace RALLAVIO.Core.Capture;

public sealed class FakeCaptureSource : ICaptureSource, IAsyncDisposable
{
    CaptureOptions _options;
    CancellationTokenSource? _stop;
    Task? _loop; long _sequence;

    public FakeCaptureSource(CaptureOptions options) => _options = options;
    public string Name => "fake";
    public event Func<CapturedFrame, ValueTask>? FrameReady;

    public ValueTask StartAsync(CancellationToken cancellationToken)
    {
        // Only one loop may run at a time; StopAsync clears _loop so the source can be started
        // again.
        if (_loop != null) throw new InvalidOperationException("Capture source is already running.");
        _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _loop = RunAsync(_stop.Token);
        return ValueTask.CompletedTask;
    }
    async Task RunAsync(CancellationToken cancellationToken)
    {
        // A rate below 1 is clamped to 1, so 30 fps gives about 33.3 ms between frames and 0 gives
        // one second.
        var interval = TimeSpan.FromSeconds(1d / Math.Max(1, _options.FramesPerSecond));
        using var timer = new PeriodicTimer(interval);
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            var seq = Interlocked.Increment(ref _sequence);
            int w = Math.Max(16, _options.Width), h = Math.Max(16, _options.Height);
            // NV12 needs a full-size luma plane plus half as many chroma bytes, so a 16x16 frame
            // takes 256 + 128 = 384 bytes.
            var buffer = new byte[w * h * 3 / 2];
            // Luma brightness cycles through 16..195 as the sequence rises, so sequence 181 gives
            // 17.
            buffer.AsSpan(0, w * h).Fill((byte)(16 + (seq % 180)));
            // A chroma value of 128 carries no colour, so the frame is a flat grey.
            buffer.AsSpan(w * h).Fill(128);
            var frame = new CapturedFrame(seq, DateTimeOffset.UtcNow, w, h, PixelFormat.Nv12, buffer,
                [new RectPx(0, 0, w, h)], false, _options.MonitorIndex);
            var handler = FrameReady;
            // The handler is awaited, so a slow subscriber delays the next frame.
            if (handler != null) await handler(frame).ConfigureAwait(false);
        }
    }
    public async ValueTask StopAsync(CancellationToken cancellationToken)
    {
        if (_stop == null || _loop == null) return;
        await _stop.CancelAsync().ConfigureAwait(false);
        // Cancellation ends the timer loop with OperationCanceledException, which is expected here
        // and swallowed. A loop that failed still throws its error here, after the state is cleared
        // so the source can start again.
        try { await _loop.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        finally { _stop.Dispose(); _stop = null; _loop = null; }
    }
    public async ValueTask DisposeAsync() => await StopAsync(CancellationToken.None).ConfigureAwait(false);
}
