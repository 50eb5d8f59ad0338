/*
 * Describes one on-screen element as an immutable positional record. Each property is bound to a
 * fixed camelCase JSON name, so the wire format stays the same if a C# property is renamed.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALLAVIO.Protocol;

/// <summary>
/// ParentId is the only optional parameter and defaults to null when a caller or the JSON omits it.
/// </summary>
public sealed record SceneElement(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("rect")] RectPx Rect,
    [property: JsonPropertyName("state")] ElementState State,
    [property: JsonPropertyName("confidence")] double Confidence,
    [property: JsonPropertyName("actions")] IReadOnlyList<string> Actions,
    [property: JsonPropertyName("importance")] double Importance,
    [property: JsonPropertyName("parentId")] string? ParentId = null);
