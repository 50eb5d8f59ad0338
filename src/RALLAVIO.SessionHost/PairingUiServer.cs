/*
 * Answers pairing requests from a tray client over a named pipe scoped to the current session and
 * user, one client at a time. RunAsync opens a fresh pipe per loop, waits for a connection and
 * passes it to ServeAsync. ServeAsync reads one framed JSON request, calls the injected
 * createPairing delegate for "pairing.create", and writes one framed JSON response holding either
 * the pairing payload or the error message.
 */
using System.IO.Pipes;
using System.Text.Json;
using RALLAVIO.Core.IPC;

namespace RALLAVIO.SessionHost;

internal sealed class PairingUiServer
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching for both the
    /// request and the response.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly Func<CancellationToken, ValueTask<RALLAVIO.Core.Security.PairingQrPayload>> createPairing;

    public PairingUiServer(
        Func<CancellationToken, ValueTask<RALLAVIO.Core.Security.PairingQrPayload>> createPairing)
    {
        this.createPairing = createPairing;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // A single instance restricted to the current user; `await using` disposes it after
            // each client, so the next loop iteration creates a new one.
            await using var pipe = new NamedPipeServerStream(
                PairingUiProtocol.CurrentSessionPipeName(),
                PipeDirection.InOut,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

            await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            await ServeAsync(pipe, cancellationToken).ConfigureAwait(false);
        }
    }

    private async ValueTask ServeAsync(Stream pipe, CancellationToken cancellationToken)
    {
        PairingUiResponse response;
        try
        {
            var requestBytes = await PipeFrameCodec.ReadAsync(pipe, cancellationToken).ConfigureAwait(false);
            var request = JsonSerializer.Deserialize<PairingUiRequest>(requestBytes, JsonOptions);
            // A JSON `null` body or any other type ends up as a failure response instead of
            // stopping the server.
            if (request?.Type != "pairing.create")
                throw new InvalidDataException("Unsupported tray request.");

            var pairing = await createPairing(cancellationToken).ConfigureAwait(false);
            response = new PairingUiResponse(Success: true, Pairing: pairing, Error: null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            response = new PairingUiResponse(Success: false, Pairing: null, Error: exception.Message);
        }

        var responseBytes = JsonSerializer.SerializeToUtf8Bytes(response, JsonOptions);
        // A tray client that has already gone loses only its own answer; the server goes on to
        // the next client.
        try { await PipeFrameCodec.WriteAsync(pipe, responseBytes, cancellationToken).ConfigureAwait(false); }
        catch (IOException) { }
    }
}
