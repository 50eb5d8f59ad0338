using System.Text.Json.Serialization;

namespace RALLAVIO.Protocol;

/// <summary>
/// Size of the captured screen in pixels and its display scale, where 1.0 is 96 DPI.
/// </summary>
public sealed record ScreenInfo(
    [property: JsonPropertyName("w")] int W,
    [property: JsonPropertyName("h")] int H,
    [property: JsonPropertyName("scale")] double Scale);
