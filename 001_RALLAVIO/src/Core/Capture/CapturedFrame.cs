using System.Collections.Generic;
using RALLAVIO.Protocol;

namespace RALLAVIO.Core.Capture;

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
