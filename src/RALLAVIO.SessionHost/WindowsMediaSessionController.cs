/*
 * Streams one screen session over a peer transport. A start builds a graphics device, a capture
 * source, an H.264 encoder and a counting sink into a pipeline, then runs a one-second loop that
 * adjusts the bitrate and sends stats on the "control" channel. Start, stop, monitor change,
 * quality change and dispose each take one semaphore and tear everything down before any rebuild,
 * so the fields are only swapped while it is held. Monitor and quality changes need an active
 * session id, which they keep across the restart. Key-frame requests from the transport go to the
 * current pipeline without the lock.
 */
using System.Text.Json;
using RALLAVIO.Core.Capture;
using RALLAVIO.Core.Media;
using RALLAVIO.Core.Transport;
using RALLAVIO.Protocol;

namespace RALLAVIO.SessionHost;

internal sealed class WindowsMediaSessionController : IMediaSessionController, IAsyncDisposable
{
    private readonly SipsorceryPeerSession _transport;
    /// <summary>
    /// Rates are in kbps, as are the encoder bitrates below.
    /// </summary>
    private readonly BitrateController _bitrateController = new(minimumKbps: 1_000, maximumKbps: 12_000, initialKbps: 6_000);
    /// <summary>
    /// Only one holder at a time; the methods named Locked assume the caller already holds it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private D3D11DeviceResources? _graphics;
    private WgcNativeCaptureBackend? _captureBackend;
    private MediaFoundationEncoder? _encoder;
    private MediaPipeline? _pipeline;
    private MeasuringVideoSink? _sink;
    private CancellationTokenSource? _statsStop;
    private Task? _statsTask;
    private string? _sessionId;
    private string? _lastError;
    private int _monitorIndex;
    private QualityPreset _preset = QualityPreset.Auto;
    private bool _disposed;

    public WindowsMediaSessionController(SipsorceryPeerSession transport)
    {
        _transport = transport;
        // Unsubscribed in DisposeAsync so the transport stops calling into a disposed controller.
        _transport.KeyFrameRequested += RequestKeyFrame;
    }

    public MediaSessionDiagnostics Diagnostics
    {
        get
        {
            // Read once so the frame and byte counts come from the same sink even if a restart
            // swaps the field during this unlocked read.
            var sink = _sink;
            return new(
                _pipeline is not null,
                "wgc",
                _encoder?.Name ?? "not-started",
                _encoder?.IsHardwareAccelerated ?? false,
                sink?.FramesSent ?? 0,
                sink?.BytesSent ?? 0,
                _lastError);
        }
    }

    public async ValueTask StartAuthenticatedAsync(
        string sessionId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Any earlier session is torn down first, so a second start replaces the pipeline
            // instead of adding one; the stop clears _sessionId, which is why it is set
            // afterwards.
            await StopLockedAsync().ConfigureAwait(false);
            _sessionId = sessionId;
            _lastError = null;
            // The monitor list goes out before capture starts and needs _sessionId already set.
            await SendMonitorListLockedAsync(cancellationToken).ConfigureAwait(false);
            await StartLockedAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // On any failure, cancellation included, partly built resources are released and the
            // session id is cleared before rethrowing, leaving the controller inactive.
            await StopLockedAsync().ConfigureAwait(false);
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async ValueTask StartLockedAsync(CancellationToken cancellationToken)
    {
        // SingleOrDefault also throws if two displays share the index; no match gives
        // InvalidDataException.
        var display = DisplayGeometry.All().SingleOrDefault(item => item.Index == _monitorIndex)
            ?? throw new InvalidDataException($"Monitor {_monitorIndex} is unavailable.");
        var settings = SettingsFor(display, _preset);
        // The capture backend and the encoder backend are both built on this one device, which
        // StopLockedAsync disposes only after the pipeline.
        _graphics = D3D11DeviceResources.Create();
        _captureBackend = new WgcNativeCaptureBackend(_graphics);
        _captureBackend.CaptureFailed += OnCaptureFailed;
        var capture = new WgcCaptureSource(new CaptureOptions(
            _monitorIndex,
            settings.Width,
            settings.Height,
            settings.FramesPerSecond,
            IdleFramesPerSecond: 3,
            ConvertHdrToSdr: settings.HdrToSdr), _captureBackend);
        _encoder = new MediaFoundationEncoder(
            new MediaFoundationH264EncoderBackend(_graphics));
        _sink = new MeasuringVideoSink(_transport);
        _pipeline = new MediaPipeline(
            capture,
            _encoder,
            _sink,
            new FrameRateGovernor(settings.FramesPerSecond));
        // The stats loop starts only after the pipeline starts; if StartAsync throws, the caller's
        // catch tears down what was built.
        await _pipeline.StartAsync(settings, cancellationToken).ConfigureAwait(false);
        _statsStop = new CancellationTokenSource();
        // Not awaited here; the task is kept so StopLockedAsync can cancel it and observe how it
        // ended.
        _statsTask = SendStatsLoopAsync(_statsStop.Token);
    }

    public async ValueTask StopAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await StopLockedAsync().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async ValueTask StopLockedAsync()
    {
        if (_statsStop is not null)
        {
            // The stats loop is stopped and awaited before the pipeline is disposed, so it cannot
            // read or use the encoder and sink being torn down.
            await _statsStop.CancelAsync().ConfigureAwait(false);
            if (_statsTask is not null)
            {
                try { await _statsTask.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                // A stats loop that failed does not stop the teardown; its error is kept.
                catch (Exception exception) { RecordError(exception); }
            }
            _statsStop.Dispose();
        }
        _statsStop = null;
        _statsTask = null;
        if (_pipeline is not null) await _pipeline.DisposeAsync().ConfigureAwait(false);
        _pipeline = null;
        if (_captureBackend is not null)
        {
            // Detached so a late failure from the old backend cannot overwrite _lastError after
            // teardown.
            _captureBackend.CaptureFailed -= OnCaptureFailed;
        }
        _captureBackend = null;
        _encoder = null;
        _sink = null;
        _graphics?.Dispose();
        _graphics = null;
        // Clearing the id marks the session inactive; ReconfigureAsync saves it beforehand and
        // puts it back.
        _sessionId = null;
    }

    public async ValueTask SelectMonitorAsync(int index, CancellationToken cancellationToken)
    {
        // Checked before waiting on the gate against the current display list; StartLockedAsync
        // looks the index up again under the lock.
        if (!DisplayGeometry.All().Any(display => display.Index == index))
        {
            throw new InvalidDataException($"Monitor {index} is unavailable.");
        }
        await ReconfigureAsync(index, _preset, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask SetQualityAsync(string preset, CancellationToken cancellationToken)
    {
        // Matching is exact and case-sensitive, so "Sharp" throws.
        var parsed = preset switch
        {
            "smooth" => QualityPreset.Smooth,
            "balanced" => QualityPreset.Balanced,
            "sharp" => QualityPreset.Sharp,
            "auto" => QualityPreset.Auto,
            _ => throw new InvalidDataException($"Unknown quality preset '{preset}'."),
        };
        await ReconfigureAsync(_monitorIndex, parsed, cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask ReconfigureAsync(
        int monitorIndex,
        QualityPreset preset,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Copied because StopLockedAsync nulls _sessionId; it is restored before the monitor
            // list needs it.
            var session = _sessionId ?? throw new InvalidOperationException(
                "The media session is not active.");
            await StopLockedAsync().ConfigureAwait(false);
            _monitorIndex = monitorIndex;
            _preset = preset;
            _sessionId = session;
            await SendMonitorListLockedAsync(cancellationToken).ConfigureAwait(false);
            await StartLockedAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // After a failure the new monitor index and preset stay stored but the session id is
            // cleared, so further changes throw InvalidOperationException until
            // StartAuthenticatedAsync runs again.
            await StopLockedAsync().ConfigureAwait(false);
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs without the gate; when nothing is running it does nothing.
    /// </summary>
    public void RequestKeyFrame() => _pipeline?.RequestKeyFrame();

    private void OnCaptureFailed(object? sender, Exception error) => RecordError(error);

    /// <summary>
    /// Only the latest error is kept; it shows in Diagnostics and the next stats message, and
    /// StartAuthenticatedAsync clears it.
    /// </summary>
    private void RecordError(Exception error) =>
        _lastError = $"{error.GetType().Name}: {error.Message}";

    private async Task SendStatsLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        // The sink is created just before this loop, so a zero baseline matches its starting
        // counts.
        var previous = new VideoSinkSnapshot(0, 0, DateTimeOffset.UtcNow);
        // The bitrate this loop last set on the encoder; 0 until it sets one.
        var bitrateKbps = 0;
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            var sessionId = _sessionId;
            var sink = _sink;
            var encoder = _encoder;
            // Ticks that see fields cleared by a teardown send nothing.
            if (sessionId is null || sink is null || encoder is null) continue;
            var snapshot = sink.Snapshot();
            // Floored at 1 ms so the rates below never divide by zero; for example 60 frames and
            // 250,000 bytes over 1.0 s give 60 fps and 250,000 × 8 / 1,000 = 2,000 kbps.
            var elapsed = Math.Max(0.001, (snapshot.MeasuredAt - previous.MeasuredAt).TotalSeconds);
            var fps = Math.Max(0, snapshot.Frames - previous.Frames) / elapsed;
            var kbps = Math.Max(0, snapshot.Bytes - previous.Bytes) * 8.0 / 1_000.0 / elapsed;
            previous = snapshot;
            var network = _transport.GetMediaMetrics();
            var decision = _bitrateController.Update(network, _preset);
            // The encoder is called only when the decision changes; starting at 0, the first tick
            // applies the controller's rate unless that rate is 0.
            if (decision.BitrateKbps != bitrateKbps)
            {
                // A refusal is reported in the stats and the loop goes on at the encoder's rate.
                try
                {
                    await encoder.SetBitrateAsync(decision.BitrateKbps, cancellationToken).ConfigureAwait(false);
                    // Stored only after success, so a refused rate is tried again on the next tick
                    // while the decision stays the same.
                    bitrateKbps = decision.BitrateKbps;
                }
                catch (Exception exception) when (exception is not OperationCanceledException) { RecordError(exception); }
            }
            // A failed send ends the loop; StopLockedAsync records that error when it awaits the
            // task.
            await _transport.SendTextAsync("control", JsonSerializer.Serialize(
                new {
                    type = "control.stats", protoVersion = "1.0", ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    sessionId, rttMs = Math.Round(network.RttMs, 1), fps = Math.Round(fps, 1), kbps = Math.Round(kbps, 1),
                    codec = "h264", capture = "wgc", encoder = encoder.Name, hardware = encoder.IsHardwareAccelerated,
                    lossPct = Math.Round(network.LossPercent, 2), lastError = _lastError }, ProtocolJson.Options),
                cancellationToken).ConfigureAwait(false);
        }
    }

    private async ValueTask SendMonitorListLockedAsync(CancellationToken cancellationToken)
    {
        var sessionId = _sessionId ?? throw new InvalidOperationException(
            "The media session is not authenticated.");
        var monitors = DisplayGeometry.All();
        await _transport.SendTextAsync("control", JsonSerializer.Serialize(
            new {
                type = "control.monitor.list", protoVersion = "1.0", ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), sessionId,
                monitors = monitors.Select(display => new {
                    idx = display.Index,
                    name = display.Name,
                    rect = display.Rect,
                    primary = display.Primary,
                    scale = display.Scale,
                    hdr = display.Hdr,
                }),
                active = _monitorIndex }, ProtocolJson.Options),
            cancellationToken).ConfigureAwait(false);
    }

    private static VideoEncoderSettings SettingsFor(DisplayInfo display, QualityPreset preset)
    {
        // Auto falls to the default arm, 1080p at 60 fps and 6,000 kbps; Sharp uses the display's
        // native size.
        var (maxW, maxH, fps, bitrate) = preset switch
        {
            QualityPreset.Smooth => (1280, 720, 30, 4_000),
            QualityPreset.Balanced => (1920, 1080, 60, 8_000),
            QualityPreset.Sharp => (display.Rect.W, display.Rect.H, 60, 12_000),
            _ => (1920, 1080, 60, 6_000),
        };
        // Capped at 1.0 so the output is never upscaled; a 2560×1440 display under Balanced gets
        // min(0.75, 0.75) = 0.75, giving 1920×1080.
        var scale = Math.Min(1.0, Math.Min(maxW / (double)display.Rect.W, maxH / (double)display.Rect.H));
        // The mask rounds down to an even size, at least 2; Sharp on a 1365×767 display gives
        // 1364×766.
        var width = Math.Max(2, (int)(display.Rect.W * scale) & ~1);
        var height = Math.Max(2, (int)(display.Rect.H * scale) & ~1);
        return new VideoEncoderSettings(
            VideoCodec.H264,
            width,
            height,
            fps,
            bitrate,
            HardwareRequired: false);
    }

    public async ValueTask DisposeAsync()
    {
        // Unlocked fast path; the check is repeated under the gate because two callers can both
        // pass this one.
        if (_disposed) return;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed) return;
            _disposed = true;
            _transport.KeyFrameRequested -= RequestKeyFrame;
            await StopLockedAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
            // The gate is released before it is disposed, since its holder is the one disposing
            // it.
            _gate.Dispose();
        }
    }
}

/// <summary>
/// Forwards each frame to the inner sink and counts it only after that send completes, so failed
/// sends add neither a frame nor bytes. Interlocked keeps the counts readable from the stats loop.
/// </summary>
internal sealed class MeasuringVideoSink(IEncodedVideoSink inner) : IEncodedVideoSink
{
    private readonly IEncodedVideoSink _inner = inner;
    private long _frames;
    private long _bytes;

    public long FramesSent => Interlocked.Read(ref _frames);
    public long BytesSent => Interlocked.Read(ref _bytes);

    public async ValueTask SendAsync(EncodedVideoFrame frame, CancellationToken cancellationToken)
    {
        await _inner.SendAsync(frame, cancellationToken).ConfigureAwait(false);
        Interlocked.Increment(ref _frames);
        Interlocked.Add(ref _bytes, frame.AnnexB.Length);
    }

    public VideoSinkSnapshot Snapshot() =>
        new(FramesSent, BytesSent, DateTimeOffset.UtcNow);
}

/// <summary>
/// One timed sample of the sink counters; the stats loop turns the difference between two samples
/// into rates.
/// </summary>
internal readonly record struct VideoSinkSnapshot(
    long Frames,
    long Bytes,
    DateTimeOffset MeasuredAt);
