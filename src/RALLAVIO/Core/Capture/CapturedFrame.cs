using System.Collections.Generic;
using RALLAVIO.Protocol;

namespace RALLAVIO.Core.Capture;

/// <summary>
/// Byte layout of a captured frame: 8-bit BGRA as the screen delivers it, or NV12 as the encoder
/// takes it.
/// </summary>
public enum PixelFormat { Bgra32, Nv12 }

/// <summary>
/// A frame's image left on the graphics device, for encoders that read it there.
/// </summary>
public interface INativeVideoSurface;

/// <summary>
/// One captured screen image; NativeSurface is optional and defaults to null when only the byte
/// data is supplied.
/// </summary>
public sealed record CapturedFrame(
    long Sequence,
    DateTimeOffset CapturedAt,
    int Width,
    int Height,
    PixelFormat PixelFormat,
    ReadOnlyMemory<byte> Data,
    IReadOnlyList<RectPx> DirtyRegions,
    bool IsHdr,
    int MonitorIndex,
    INativeVideoSurface? NativeSurface = null);
