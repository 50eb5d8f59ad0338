/*
 * Wire record for a scene change message: the lists carry elements to add, patches to apply and
 * string identifiers to remove. The explicit JsonPropertyName attributes fix each member's JSON
 * name, overriding the naming policy in ProtocolJson.Options.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALLAVIO.Protocol;

public sealed record SceneDiff(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("protoVersion")] string ProtoVersion,
    [property: JsonPropertyName("ts")] long Ts,
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("seq")] long Seq,
    [property: JsonPropertyName("base")] long Base,
    [property: JsonPropertyName("add")] IReadOnlyList<SceneElement> Add,
    [property: JsonPropertyName("update")] IReadOnlyList<SceneElementPatch> Update,
    [property: JsonPropertyName("remove")] IReadOnlyList<string> Remove);
