/*
 * Holds a partial update for the element named by Id. Every other field is nullable and defaults
 * to null, so a sender can fill in only the fields it sets.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALLAVIO.Protocol;

/// <summary>
/// Unlike SceneElement, this type has no parentId field, so a patch cannot carry a parent change.
/// </summary>
public sealed record SceneElementPatch(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("role")] string? Role = null,
    [property: JsonPropertyName("text")] string? Text = null,
    [property: JsonPropertyName("rect")] RectPx? Rect = null,
    [property: JsonPropertyName("state")] ElementState? State = null,
    [property: JsonPropertyName("confidence")] double? Confidence = null,
    [property: JsonPropertyName("actions")] IReadOnlyList<string>? Actions = null,
    [property: JsonPropertyName("importance")] double? Importance = null);
