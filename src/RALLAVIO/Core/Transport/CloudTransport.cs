/*
 * Declares the cloud enrollment record and a fixed catalog of five data channel settings: label,
 * ordering, retransmit limit, binary flag and per-message byte cap, with All listing them for
 * lookup by label.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using SIPSorcery.Net;

namespace RALLAVIO.Core.Transport;

public sealed record CloudEnrollment(string ComputerId, string Token, string? SignalUrl = null);

public sealed record DataChannelSpec(
    string Label,
    bool Ordered,
    ushort? MaxRetransmits,
    bool Binary,
    int MaxMessageBytes);

public static class DataChannelCatalog
{
    /// <summary>
    /// Unordered with zero retransmits, so a lost input-fast message is dropped rather than resent.
    /// </summary>
    public static readonly DataChannelSpec InputFast = new("input-fast", false, 0, false, 65_536);
    public static readonly DataChannelSpec Input = new("input", true, null, false, 1_048_576);
    public static readonly DataChannelSpec Scene = new("scene", true, null, false, 2_097_152);
    public static readonly DataChannelSpec Control = new("control", true, null, false, 2_097_152);
    public static readonly DataChannelSpec Files = new("files", true, null, true, 65_536);

    public static IReadOnlyList<DataChannelSpec> All { get; } =
    [
        InputFast,
        Input,
        Scene,
        Control,
        Files
    ];
}
