/*
 * Holds the shared serializer settings for protocol payloads: camelCase names, case-insensitive
 * reading, and nulls omitted on write. Canonicalize rewrites JSON with every object's keys sorted
 * ordinally, at all depths, while keeping array order. Equal documents therefore produce identical
 * text, which update-manifest signature checking depends on.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace RALLAVIO.Protocol;

public static class ProtocolJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public static T Deserialize<T>(ReadOnlySpan<byte> utf8)
    {
        // The JSON literal null deserializes to null, so it is turned into an exception. Callers
        // never receive a null T.
        return JsonSerializer.Deserialize<T>(utf8, Options)
            ?? throw new JsonException("RALLAVIO payload decoded to null.");
    }

    public static string Serialize<T>(T value)
    {
        return JsonSerializer.Serialize(value, Options);
    }

    public static string Canonicalize(string json)
    {
        using var document = JsonDocument.Parse(json);
        using var stream = new MemoryStream();
        // The writer is disposed in its own block, which flushes it before the stream is copied.
        // Otherwise ToArray could return incomplete output.
        using (var writer = new Utf8JsonWriter(stream))
        {
            WriteCanonical(writer, document.RootElement);
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            writer.WriteStartObject();
            // Keys are sorted ordinally so the output does not depend on the current culture.
            foreach (var property in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                writer.WritePropertyName(property.Name);
                WriteCanonical(writer, property.Value);
            }
            writer.WriteEndObject();
            return;
        }

        if (element.ValueKind == JsonValueKind.Array)
        {
            writer.WriteStartArray();
            foreach (var item in element.EnumerateArray())
            {
                WriteCanonical(writer, item);
            }
            writer.WriteEndArray();
            return;
        }

        // Strings, numbers, booleans and null are written as single values, with no reordering.
        element.WriteTo(writer);
    }
}
