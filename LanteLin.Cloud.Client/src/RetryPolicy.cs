namespace LanteLin.Cloud.Client;

/// <summary>
/// Retries an operation on transient failures using exponential backoff with jitter.
/// The policy is idempotency-aware only by configuration: callers decide which exceptions
/// are transient so non-idempotent operations can be retried deliberately rather than blindly.
/// </summary>
public sealed class RetryPolicy
{
    /// <summary>
    /// This value is at least 1, so the action always runs at least once.
    /// </summary>
    private readonly int _maxAttempts;
    private readonly TimeSpan _baseDelay;

    /// <summary>Initializes a policy with a maximum attempt count and base backoff delay.</summary>
    public RetryPolicy(int maxAttempts, TimeSpan? baseDelay = null)
    {
        _maxAttempts = maxAttempts < 1 ? 1 : maxAttempts;
        // A missing, zero or negative base delay falls back to 50 ms.
        _baseDelay = baseDelay is { } delay && delay > TimeSpan.Zero ? delay : TimeSpan.FromMilliseconds(50);
    }

    /// <summary>Gets the maximum number of attempts, including the first.</summary>
    public int MaxAttempts => _maxAttempts;

    /// <summary>Executes an asynchronous operation, retrying on transient exceptions.</summary>
    public async Task<T> ExecuteAsync<T>(
        Func<int, Task<T>> action,
        Func<Exception, bool> isTransient,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(isTransient);

        int attempt = 1;
        while (true)
        {
            // This check runs before every attempt, so a cancellation made during a
            // non-cancellable stretch still stops the loop before the next send.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                return await action(attempt).ConfigureAwait(false);
            }
            catch (Exception ex) when (attempt < _maxAttempts && isTransient(ex))
            {
                // Cancelling during the backoff throws from Task.Delay and ends the retry loop.
                await Task.Delay(BackoffFor(attempt), cancellationToken).ConfigureAwait(false);
            }

            attempt++;
        }
    }

    private TimeSpan BackoffFor(int attempt)
    {
        // Exponential backoff with light jitter in [0.75, 1.25) of the target delay.
        double targetMs = _baseDelay.TotalMilliseconds * Math.Pow(2, attempt - 1);
        // The jitter scales a value in [-1, 1) by a quarter of the target; with a 50 ms base,
        // attempt 3 targets 200 ms and waits between 150 and 250 ms.
        double jitterMs = targetMs * 0.25 * ((Random.Shared.NextDouble() * 2) - 1);
        return TimeSpan.FromMilliseconds(Math.Max(0, targetMs + jitterMs));
    }
}
