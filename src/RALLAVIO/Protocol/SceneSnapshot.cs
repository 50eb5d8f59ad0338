/*
 * Bundles a whole scene into one immutable record: the screen, the active window, all windows and
 * the full element list. Session, sequence and timing fields sit alongside, each bound to a fixed
 * JSON name.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALLAVIO.Protocol;

/// <summary>
/// Elements holds complete SceneElement values, not patches. Type, ProtoVersion and Source are
/// plain strings, and this record does not validate them.
/// </summary>
public sealed record SceneSnapshot(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("protoVersion")] string ProtoVersion,
    [property: JsonPropertyName("ts")] long Ts,
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("seq")] long Seq,
    [property: JsonPropertyName("screen")] ScreenInfo Screen,
    [property: JsonPropertyName("activeWindow")] WindowSummary ActiveWindow,
    [property: JsonPropertyName("windows")] IReadOnlyList<WindowSummary> Windows,
    [property: JsonPropertyName("elements")] IReadOnlyList<SceneElement> Elements,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("stalenessMs")] int StalenessMs,
    [property: JsonPropertyName("profileRef")] ProfileRef ProfileRef);
