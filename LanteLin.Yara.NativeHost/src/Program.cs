/*
 * Serves one request at a time. Each frame read from stdin is parsed as a NativeYaraRequest,
 * dispatched by Handle and answered with exactly one framed NativeYaraResponse on stdout before
 * the next read. Compile and scan payloads arrive as a second JSON string inside the request, and
 * their results go back serialized in the response payload. The loop returns 0 when stdin closes
 * at a frame boundary or after it answers Shutdown, and 2 on a malformed frame.
 */
using System.Reflection;
using LanteLin.Contracts;
using LanteLin.Engines.Yara;

namespace LanteLin.Yara.NativeHost;

/// <summary>
/// The native YARA worker started by <see cref="NativeYaraHostClient"/>: one
/// <see cref="NativeYaraRequest"/> frame at a time on stdin (IpcFraming), one
/// <see cref="NativeYaraResponse"/> frame per request on stdout, served by the libyara classes of
/// LanteLin.Engines.Yara. Ends on Shutdown or when stdin closes. Stdout carries frames only.
/// </summary>
internal static class Program
{
    private static async Task<int> Main()
    {
        using var stdin = Console.OpenStandardInput();
        using var stdout = Console.OpenStandardOutput();

        while (true)
        {
            string? raw;
            try
            {
                // Null means stdin ended cleanly between frames. A partial frame instead surfaces
                // as the InvalidDataException caught below.
                raw = await IpcFraming.ReadMessageAsync(stdin, CancellationToken.None).ConfigureAwait(false);
            }
            catch (InvalidDataException)
            {
                // A bad frame desyncs the stream; there is no way to answer it reliably.
                return 2;
            }

            if (raw is null)
            {
                return 0;
            }

            NativeYaraRequest? request;
            try
            {
                // A frame that was read whole but holds bad JSON still leaves the stream aligned
                // on the next frame. It is answered with an error and the loop goes on.
                request = IpcJson.Deserialize<NativeYaraRequest>(raw);
            }
            catch (Exception ex)
            {
                await ReplyAsync(stdout, new NativeYaraResponse(false, "bad request: " + ex.Message, null)).ConfigureAwait(false);
                continue;
            }

            // JSON "null" deserializes to a null request and is answered rather than dispatched.
            var response = request is null
                ? new NativeYaraResponse(false, "empty request", null)
                : Handle(request);
            await ReplyAsync(stdout, response).ConfigureAwait(false);
            // Shutdown is acknowledged first and the process exits only afterwards, so the client
            // receives the reply before stdout closes.
            if (request?.Command == NativeYaraCommand.Shutdown)
            {
                return 0;
            }
        }
    }

    private static NativeYaraResponse Handle(NativeYaraRequest request)
    {
        try
        {
            // Any exception from deserializing a payload or from the libyara calls is caught below
            // and becomes a failed response, so the worker stays alive for the next request.
            switch (request.Command)
            {
                case NativeYaraCommand.Health:
                case NativeYaraCommand.Version:
                    // Health and Version share one answer: the host version plus the probe result.
                    return Ok(Describe());

                case NativeYaraCommand.Compile:
                {
                    var compile = IpcJson.Deserialize<NativeYaraCompileRequest>(request.PayloadJson);
                    return compile is null
                        ? new NativeYaraResponse(false, "missing compile payload", null)
                        : Ok(NativeLibyaraCompiler.CompileString(compile.RuleText));
                }

                case NativeYaraCommand.ScanFile:
                {
                    var scan = IpcJson.Deserialize<NativeYaraScanFileRequest>(request.PayloadJson);
                    return scan is null
                        ? new NativeYaraResponse(false, "missing scan payload", null)
                        : Ok(NativeLibyaraScanner.ScanFile(scan.RuleText, scan.FilePath));
                }

                case NativeYaraCommand.Shutdown:
                    return new NativeYaraResponse(true, null, null);

                default:
                    return new NativeYaraResponse(false, $"command {request.Command} is not supported; use ScanFile", null);
            }
        }
        catch (Exception ex)
        {
            return new NativeYaraResponse(false, ex.Message, null);
        }
    }

    /// <summary>Host version and what the probe found of the pinned libyara.</summary>
    private static NativeYaraHostInfo Describe()
    {
        var probe = NativeLibyaraProbe.Probe();
        var hostVersion = typeof(Program).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // The found version is reported only when the probe says libyara is present; it is then
        // set to the expected version, and otherwise it is null.
        return new NativeYaraHostInfo(
            hostVersion,
            probe.ExpectedVersion,
            probe.IsPresent ? probe.ExpectedVersion : null,
            probe.State,
            probe.Message);
    }

    /// <summary>
    /// The payload is serialized into the response's own JSON string, so a reader deserializes
    /// twice.
    /// </summary>
    private static NativeYaraResponse Ok<T>(T payload) => new(true, null, IpcJson.Serialize(payload));

    private static Task ReplyAsync(Stream stdout, NativeYaraResponse response) =>
        IpcFraming.WriteMessageAsync(stdout, IpcJson.Serialize(response), CancellationToken.None);
}
