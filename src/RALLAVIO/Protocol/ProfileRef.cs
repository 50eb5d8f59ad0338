using System.Text.Json.Serialization;

namespace RALLAVIO.Protocol;

/// <summary>
/// The application profile a snapshot was built with; ContentHash is the "sha256:" digest of the
/// profile file.
/// </summary>
public sealed record ProfileRef(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("contentHash")] string ContentHash);
