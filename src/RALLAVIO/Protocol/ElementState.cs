using System.Text.Json.Serialization;

namespace RALLAVIO.Protocol;

/// <summary>
/// Whether an element accepts input and whether it holds the keyboard focus.
/// </summary>
public sealed record ElementState(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("focused")] bool Focused);
