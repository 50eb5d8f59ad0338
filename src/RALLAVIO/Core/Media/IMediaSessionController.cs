namespace RALLAVIO.Core.Media;

public sealed record MediaSessionDiagnostics(
    bool Active,
    string Capture,
    string Encoder,
    bool HardwareAccelerated,
    long FramesSent,
    long BytesSent,
    string? LastError);

/// <summary>
/// The video session of one authenticated peer, as the agent's host drives it.
/// </summary>
public interface IMediaSessionController
{
    MediaSessionDiagnostics Diagnostics { get; }
    ValueTask StartAuthenticatedAsync(string sessionId, CancellationToken cancellationToken);
    ValueTask StopAsync(CancellationToken cancellationToken);
    ValueTask SelectMonitorAsync(int index, CancellationToken cancellationToken);
    ValueTask SetQualityAsync(string preset, CancellationToken cancellationToken);
    void RequestKeyFrame();
}
