namespace LanteLin.Core.Startup;

/// <summary>
/// Concatenates the entries of several enumerators in order. A failing enumerator contributes
/// nothing instead of failing the whole listing; cancellation still passes through.
/// </summary>
public sealed class CompositeAutostartEnumerator : IAutostartEnumerator
{
    private readonly IReadOnlyList<IAutostartEnumerator> _enumerators;

    public CompositeAutostartEnumerator(IReadOnlyList<IAutostartEnumerator> enumerators)
    {
        _enumerators = enumerators ?? throw new ArgumentNullException(nameof(enumerators));
    }

    public async Task<IReadOnlyList<AutostartEntry>> EnumerateAsync(CancellationToken cancellationToken)
    {
        var all = new List<AutostartEntry>();
        foreach (var enumerator in _enumerators)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                all.AddRange(await enumerator.EnumerateAsync(cancellationToken).ConfigureAwait(false));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // One unreadable location must not hide the others.
            }
        }

        return all;
    }
}
