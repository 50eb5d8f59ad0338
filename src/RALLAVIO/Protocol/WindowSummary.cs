using System.Text.Json.Serialization;

namespace RALLAVIO.Protocol;

/// <summary>
/// One top-level window as a snapshot lists it.
/// </summary>
public sealed record WindowSummary(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("process")] string Process,
    [property: JsonPropertyName("rect")] RectPx Rect);
