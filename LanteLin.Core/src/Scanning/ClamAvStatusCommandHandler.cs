using LanteLin.Contracts;

namespace LanteLin.Core.Scanning;

/// <summary>
/// Production <see cref="IClamAvStatusCommandHandler"/> binding to a
/// <see cref="IClamAvStatusProvider"/>. Status uses the provider's read;
/// update-definitions additionally requires a definition update entry
/// supplied via <c>updateDefinitions</c>.
/// </summary>
public sealed class ClamAvStatusCommandHandler : IClamAvStatusCommandHandler {
    private readonly IClamAvStatusProvider _provider;
    private readonly Func<CancellationToken, Task<bool>>? _updateDefinitions;

    /// <summary>
    /// <paramref name="updateDefinitions"/> is the user-triggered entry that
    /// starts a definition update. The request returns once the update has
    /// been started; it does not wait for completion.
    /// </summary>
    public ClamAvStatusCommandHandler(IClamAvStatusProvider provider, Func<CancellationToken, Task<bool>>? updateDefinitions = null)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _updateDefinitions = updateDefinitions;
    }

    /// <summary>
    /// The request object is not read; status comes solely from the provider.
    /// </summary>
    public async Task<GetClamAvStatusResponse> GetStatusAsync(GetClamAvStatusRequest request, CancellationToken cancellationToken)
        => new GetClamAvStatusResponse(await _provider.GetAsync(cancellationToken).ConfigureAwait(false));

    public Task<UpdateClamAvDefinitionsResponse> UpdateDefinitionsAsync(UpdateClamAvDefinitionsRequest request, CancellationToken cancellationToken) {
        // Without an update entry the request reports failure rather than throwing.
        if (_updateDefinitions is null)
            return Task.FromResult(new UpdateClamAvDefinitionsResponse(false, "Definition updates are unavailable (the bundled ClamAV runtime is not active)."));
        // Run off the request thread rather than blocking it; only the start is reported.
        _ = Task.Run(() => _updateDefinitions(CancellationToken.None));
        // Success here means only that the update was started, not that definitions were
        // refreshed.
        return Task.FromResult(new UpdateClamAvDefinitionsResponse(true, "Definition update started (freshclam). Watch the status for progress."));
    }
}
