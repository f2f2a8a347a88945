namespace LanteLin.Cloud.Client;

/// <summary>
/// Applies a per-attempt timeout while linking to the caller cancellation token, so a caller
/// cancellation still wins and is distinguishable from an internal timeout.
/// </summary>
public sealed class TimeoutPolicy
{
    /// <summary>Initializes the policy with a per-attempt timeout.</summary>
    public TimeoutPolicy(TimeSpan timeout)
    {
        Timeout = timeout;
    }

    /// <summary>Gets the per-attempt timeout.</summary>
    public TimeSpan Timeout { get; }

    /// <summary>
    /// Invokes <paramref name="action"/> with a cancellation token that is cancelled when either
    /// the caller's token is cancelled or the per-attempt timeout elapses.
    /// </summary>
    public async Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> action,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(action);

        // The linked source cancels the attempt token whenever the caller's token cancels, and it
        // is disposed when each attempt ends.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A zero or negative timeout sets no limit, so the attempt is bounded only by the caller's
        // token.
        if (Timeout > TimeSpan.Zero)
        {
            timeoutCts.CancelAfter(Timeout);
        }

        return await action(timeoutCts.Token).ConfigureAwait(false);
    }
}
