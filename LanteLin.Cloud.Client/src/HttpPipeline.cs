using System.Diagnostics;

namespace LanteLin.Cloud.Client;

/// <summary>The gateway network pipeline. It owns retry, timeout, cancellation, and authentication.</summary>
/// <remarks>
/// Each attempt builds a fresh <see cref="HttpRequestMessage"/> via a factory, so the pipeline
/// never resends a disposed message.
/// HTTP error status codes are returned to the caller as responses and are not treated as transport
/// failures, so non-idempotent operations are never blindly replayed.
/// </remarks>
public sealed class HttpPipeline
{
    private readonly HttpMessageInvoker _invoker;
    private readonly RequestExecutor _executor;
    private readonly IAuthenticationProvider _authentication;
    private readonly ITelemetryProvider _telemetry;
    private readonly IDiagnosticsSink _diagnostics;

    /// <summary>Initializes the pipeline, defaulting vendor neutral providers to no-op.</summary>
    public HttpPipeline(
        HttpMessageInvoker invoker,
        RequestExecutor executor,
        IAuthenticationProvider? authentication = null,
        ITelemetryProvider? telemetry = null,
        IDiagnosticsSink? diagnostics = null)
    {
        _invoker = invoker ?? throw new ArgumentNullException(nameof(invoker));
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        // Absent providers fall back to shared no-op instances, so the send path never has to test
        // for null.
        _authentication = authentication ?? NoAuthenticationProvider.Instance;
        _telemetry = telemetry ?? NullTelemetryProvider.Instance;
        _diagnostics = diagnostics ?? NullDiagnosticsSink.Instance;
    }

    /// <summary>
    /// Sends a request built by <paramref name="requestFactory"/>, applying retry, timeout, and
    /// cancellation. A fresh request is built for every attempt.
    /// </summary>
    public Task<HttpResponseMessage> SendAsync(
        string operation,
        Func<HttpRequestMessage> requestFactory,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        ArgumentNullException.ThrowIfNull(requestFactory);

        // The executor passes its per-attempt token in as attemptToken, while the caller's own
        // token stays separate so SendOnceAsync can tell a timeout from a caller cancellation.
        return _executor.ExecuteAsync(
            attemptToken => SendOnceAsync(operation, requestFactory, attemptToken, cancellationToken),
            HttpTransientClassifier.IsTransient,
            cancellationToken);
    }

    private async Task<HttpResponseMessage> SendOnceAsync(
        string operation,
        Func<HttpRequestMessage> requestFactory,
        CancellationToken attemptToken,
        CancellationToken callerToken)
    {
        // The factory must return a new message on every call, because this using disposes it when
        // the attempt ends.
        using var request = requestFactory();
        await _authentication.AuthenticateAsync(request, attemptToken).ConfigureAwait(false);

        _diagnostics.Write(DiagnosticLevel.Debug, $"{operation}: {request.Method} {request.RequestUri}");

        // Timing starts after authentication, so token acquisition is never part of the recorded
        // duration.
        long start = Stopwatch.GetTimestamp();
        try
        {
            var response = await _invoker.SendAsync(request, attemptToken).ConfigureAwait(false);
            _telemetry.RecordRequest(operation, Stopwatch.GetElapsedTime(start), response.IsSuccessStatusCode);
            return response;
        }
        catch (OperationCanceledException) when (!callerToken.IsCancellationRequested)
        {
            _telemetry.RecordRequest(operation, Stopwatch.GetElapsedTime(start), success: false);
            // This exception escapes the try and does not reach the general catch below, so a
            // timeout writes no Warning diagnostic.
            throw new TimeoutException($"'{operation}' timed out.");
        }
        catch (Exception ex)
        {
            _telemetry.RecordRequest(operation, Stopwatch.GetElapsedTime(start), success: false);
            _diagnostics.Write(DiagnosticLevel.Warning, $"{operation} failed: {ex.GetType().Name}: {ex.Message}");
            throw;
        }
    }
}
