/*
 * Parses a UTF-8 JSON message received on a named data channel into a routed record, throwing
 * InvalidDataException when the channel, size, envelope fields, protocol major or type does not
 * fit. Checks run in order: channel lookup, byte cap, JSON parse, the three required strings,
 * protocol version, then the channel-type match.
 */
using System.Text;
using System.Text.Json;

namespace RALLAVIO.Core.Transport;

public sealed record RoutedMessage(
    string Channel,
    string Type,
    string ProtoVersion,
    string SessionId,
    JsonElement Payload);

/// <summary>
/// Validates the common v1 envelope of a data channel message. Missing
/// sessions, unsupported protocol majors and unknown channels fail closed.
/// </summary>
public sealed class MessageRouter
{
    public RoutedMessage Parse(string channel, ReadOnlySpan<byte> utf8)
    {
        // SingleOrDefault throws if two catalog entries share a label, and an unmatched label
        // gives null and this exception.
        var spec = DataChannelCatalog.All.SingleOrDefault(item => item.Label == channel)
            ?? throw new InvalidDataException("Unknown RALLAVIO data channel.");
        // The size cap is checked before parsing, so oversized input is never parsed.
        if (utf8.Length > spec.MaxMessageBytes)
            throw new InvalidDataException("RALLAVIO message exceeds the channel limit.");
        using var document = JsonDocument.Parse(utf8.ToArray());
        var root = document.RootElement;
        var type = RequiredString(root, "type");
        var protoVersion = RequiredString(root, "protoVersion");
        var sessionId = RequiredString(root, "sessionId");
        // Only the major is checked: "1.0" and "1.7" pass, while "2.0" or a bare "1" fail.
        if (!protoVersion.StartsWith("1.", StringComparison.Ordinal))
            throw new InvalidDataException("Unsupported RALLAVIO protocol major.");
        if (!TypeBelongsToChannel(channel, type))
            throw new InvalidDataException($"Message {type} is not valid on {channel}.");
        // Clone keeps the payload usable after the document is disposed on return.
        return new RoutedMessage(channel, type, protoVersion, sessionId, root.Clone());
    }

    private static string RequiredString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
            throw new InvalidDataException($"RALLAVIO envelope field {name} is required.");
        return value.GetString()!;
    }

    /// <summary>
    /// input-fast accepts only four exact types, while input accepts any type starting with
    /// "input.", including those four.
    /// </summary>
    private static bool TypeBelongsToChannel(string channel, string type) => channel switch
    {
        "input-fast" => type is "input.cursor" or "input.drag" or "input.scroll" or "input.pinch",
        "input" => type.StartsWith("input.", StringComparison.Ordinal),
        "scene" => type.StartsWith("scene.", StringComparison.Ordinal),
        "control" => type.StartsWith("control.", StringComparison.Ordinal) ||
                     type is "profile.bundle" || type.StartsWith("shell.", StringComparison.Ordinal),
        "files" => type.StartsWith("files.", StringComparison.Ordinal),
        _ => false
    };
}
