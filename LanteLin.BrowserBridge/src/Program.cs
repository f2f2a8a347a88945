using LanteLin.BrowserBridge;
using LanteLin.Ipc.Client;

/// <summary>
/// LanteLin native-messaging bridge. It speaks the browser's native-messaging protocol on standard
/// I/O (4-byte native-byte-order length prefix + UTF-8 JSON, both directions) and forwards each "checkUrl" to
/// the app's existing URL-assessment pipe.
/// Every failure mode degrades to an "error" response; the process never crashes the browser's session.
/// </summary>
internal class Program
{
    static async Task<int> MainAsync(string[] args)
    {
        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps Ctrl+C from killing the process outright; the token then ends the
        // loop or the pending read, and the OperationCanceledException is caught below so Main
        // still returns 0.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        // One pipe client is reused for every message in this session and disposed asynchronously
        // when MainAsync exits.
        await using var client = new NamedPipeScanControlClient();
        var handler = new BridgeRequestHandler(client);

        using var stdin = Console.OpenStandardInput();
        using var stdout = Console.OpenStandardOutput();

        try
        {
            // Requests are handled strictly one at a time, so replies always go out in the same
            // order the requests arrived.
            while (!cts.Token.IsCancellationRequested)
            {
                string? raw;
                try
                {
                    raw = await NativeMessagingFraming.ReadMessageAsync(stdin, cts.Token).ConfigureAwait(false);
                }
                catch (InvalidDataException ex)
                {
                    // A malformed/oversized frame desyncs the whole stream — report it once and stop
                    // rather than risk reading payload bytes as a length.
                    await TryWriteAsync(stdout, BridgeResponse.FromError("Protocol error: " + ex.Message)).ConfigureAwait(false);
                    break;
                }

                // Clean EOF (null) means the host closed stdin — normal shutdown.
                if (raw is null)
                {
                    break;
                }

                // HandleAsync turns bad JSON and pipe failures into error responses, so only
                // framing errors or cancellation end the loop.
                var response = await handler.HandleAsync(raw, cts.Token).ConfigureAwait(false);
                // A failed write here ends the process, because once the output stream breaks the
                // host cannot receive any further reply.
                await NativeMessagingFraming.WriteMessageAsync(stdout, BridgeRequestHandler.Serialize(response), cts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* graceful shutdown */ }

        return 0;
    }

    /// <summary>Best-effort write that never throws (used right before bailing out on a framing error).</summary>
    private static async Task TryWriteAsync(Stream stdout, BridgeResponse response)
    {
        try
        {
            // CancellationToken.None is used so this last error reply is still attempted even when
            // shutdown has already been requested.
            await NativeMessagingFraming.WriteMessageAsync(stdout, BridgeRequestHandler.Serialize(response), CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // The host may already be gone; nothing to do.
        }
    }

    // Sync wrapper; the async work lives in `MainAsync`.
    static int Main(string[] args) => MainAsync(args).GetAwaiter().GetResult();
}
