namespace LanteLin.Cloud.Client;

/// <summary>
/// Composes the timeout and retry policies into the single request execution path used by the
/// gateway. Each attempt is bounded by its own linked timeout while the retry policy owns
/// attempt count, transient classification, and backoff.
/// </summary>
public sealed class RequestExecutor
{
    private readonly RetryPolicy _retry;
    private readonly TimeoutPolicy _timeout;

    /// <summary>Initializes the executor with its retry and timeout policies.</summary>
    public RequestExecutor(RetryPolicy retry, TimeoutPolicy timeout)
    {
        _retry = retry ?? throw new ArgumentNullException(nameof(retry));
        _timeout = timeout ?? throw new ArgumentNullException(nameof(timeout));
    }

    /// <summary>Executes an asynchronous operation with retry, timeout, and cancellation.</summary>
    public Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> send,
        Func<Exception, bool> isTransient,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(send);
        ArgumentNullException.ThrowIfNull(isTransient);

        // The attempt number is ignored; each retry gets a fresh timeout source, so one slow
        // attempt cannot use up the time budget of the next.
        return _retry.ExecuteAsync(
            _ => _timeout.ExecuteAsync(send, cancellationToken),
            isTransient,
            cancellationToken);
    }
}
