/*
 * Defines capture sources that raise FrameReady for each frame. NativeCaptureSource wraps a
 * platform backend, passing it the options at start and relaying its frames to its own
 * subscribers. The WGC and DXGI sources differ only in name, and the unavailable backend fails at
 * start with a stated reason.
 */
namespace RALLAVIO.Core.Capture;

public interface ICaptureSource : IAsyncDisposable
{
    string Name { get; }
    event Func<CapturedFrame, ValueTask>? FrameReady;
    ValueTask StartAsync(CancellationToken cancellationToken);
    ValueTask StopAsync(CancellationToken cancellationToken);
}

/// <summary>
/// The platform capture API behind a NativeCaptureSource; it raises every frame it captures.
/// </summary>
public interface INativeCaptureBackend : IAsyncDisposable
{
    event Func<CapturedFrame, ValueTask>? FrameReady;
    ValueTask StartAsync(CaptureOptions options, CancellationToken cancellationToken);
    ValueTask StopAsync(CancellationToken cancellationToken);
}

public sealed record CaptureOptions(int MonitorIndex, int Width, int Height, int FramesPerSecond,
    int IdleFramesPerSecond, bool ConvertHdrToSdr);

public abstract class NativeCaptureSource : ICaptureSource, IAsyncDisposable
{
    CaptureOptions _options; INativeCaptureBackend _backend;
    protected NativeCaptureSource(string name, CaptureOptions options, INativeCaptureBackend backend)
    {
        Name = name;
        _options = options;
        _backend = backend;
    }
    public string Name { get; }
    public event Func<CapturedFrame, ValueTask>? FrameReady;
    public async ValueTask StartAsync(CancellationToken cancellationToken)
    {
        // Subscribing before the backend starts keeps the first frames from being lost.
        _backend.FrameReady += ForwardFrameAsync;
        await _backend.StartAsync(_options, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// With no subscribers the frame is dropped and a completed task is returned.
    /// </summary>
    ValueTask ForwardFrameAsync(CapturedFrame frame) => FrameReady?.Invoke(frame) ?? ValueTask.CompletedTask;
    public async ValueTask StopAsync(CancellationToken cancellationToken)
    {
        // Unsubscribing first stops relaying frames while the backend is shutting down.
        _backend.FrameReady -= ForwardFrameAsync;
        await _backend.StopAsync(cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Disposal is passed straight to the backend.
    /// </summary>
    public async ValueTask DisposeAsync() => await _backend.DisposeAsync().ConfigureAwait(false);
}

public sealed class WgcCaptureSource(CaptureOptions options, INativeCaptureBackend backend)
    : NativeCaptureSource("wgc", options, backend)
{
    /// <summary>
    /// Requires Windows 10 build 19041 or later.
    /// </summary>
    public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041);
}

public sealed class DxgiDuplicationCaptureSource(CaptureOptions options, INativeCaptureBackend backend)
    : NativeCaptureSource("dxgi", options, backend);

public sealed class UnavailableNativeCaptureBackend(string reason) : INativeCaptureBackend
{
    string _reason = reason;
    /// <summary>
    /// Subscriptions are ignored, so no frame is ever raised.
    /// </summary>
    public event Func<CapturedFrame, ValueTask>? FrameReady { add { } remove { } }
    public ValueTask StartAsync(CaptureOptions options, CancellationToken cancellationToken)
        => ValueTask.FromException(new PlatformNotSupportedException(_reason));
    public ValueTask StopAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
