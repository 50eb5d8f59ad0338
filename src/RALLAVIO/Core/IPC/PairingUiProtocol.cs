using System.Buffers.Binary;
using System.Diagnostics;

namespace RALLAVIO.Core.IPC;

public static class PairingUiProtocol
{
    /// <summary>
    /// One pipe per Windows session, so each signed-in user's tray finds the agent of its own
    /// session.
    /// </summary>
    public static string CurrentSessionPipeName()
    {
        using var process = Process.GetCurrentProcess();
        return $"RALLAVIO.PairingUi.{process.SessionId}";
    }
}

/// <summary>
/// A frame is a 4-byte little-endian length followed by that many bytes. Frames over 64 KiB are
/// refused both ways, so a client cannot make the agent allocate at will.
/// </summary>
public static class PipeFrameCodec
{
    public const int MaximumFrameBytes = 64 * 1024;

    public static async ValueTask<byte[]> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        // ReadExactlyAsync throws EndOfStreamException when the stream ends inside the frame.
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 0 || length > MaximumFrameBytes) throw new InvalidDataException("Pipe frame exceeds the maximum size.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        return payload;
    }

    public static async ValueTask WriteAsync(Stream stream, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        if (payload.Length > MaximumFrameBytes) throw new InvalidDataException("Pipe frame exceeds the maximum size.");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
