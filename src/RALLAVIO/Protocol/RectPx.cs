using System.Text.Json.Serialization;

namespace RALLAVIO.Protocol;

/// <summary>
/// A rectangle in screen pixels: origin, width and height. Records compare by value, so two
/// rectangles with the same four numbers are equal.
/// </summary>
public sealed record RectPx(
    [property: JsonPropertyName("x")] int X,
    [property: JsonPropertyName("y")] int Y,
    [property: JsonPropertyName("w")] int W,
    [property: JsonPropertyName("h")] int H);
