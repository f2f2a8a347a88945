/*
 * Answers browser privacy requests with an audit from the provider, a cleanup through the cleaner,
 * or a score computed from an audit. Each method finishes synchronously and wraps its result in a
 * completed task.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Privacy;

public sealed class PrivacyCommandHandler(IBrowserPrivacyProvider provider, IBrowserCleaner cleaner) : IPrivacyCommandHandler
{
    private readonly IBrowserPrivacyProvider _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    private readonly IBrowserCleaner _cleaner = cleaner ?? throw new ArgumentNullException(nameof(cleaner));

    public Task<GetBrowserPrivacyResponse> GetBrowserPrivacyAsync(GetBrowserPrivacyRequest request, CancellationToken cancellationToken)
        => Task.FromResult(new GetBrowserPrivacyResponse(_provider.Audit()));

    public Task<CleanBrowserDataResponse> CleanBrowserDataAsync(CleanBrowserDataRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Without explicit confirmation the cleaner is not called; the reply carries false, zero,
        // two empty arrays and a message.
        if (!request.Confirmed)
            return Task.FromResult(new CleanBrowserDataResponse(false, 0, Array.Empty<string>(), Array.Empty<string>(), "Cleanup not confirmed."));
        return Task.FromResult(_cleaner.Clean(request));
    }

    /// <summary>
    /// The score runs a new audit rather than reusing an earlier one.
    /// </summary>
    public Task<GetPrivacyScoreResponse> GetPrivacyScoreAsync(GetPrivacyScoreRequest request, CancellationToken cancellationToken)
        => Task.FromResult(new GetPrivacyScoreResponse(PrivacyScore.Compute(_provider.Audit())));
}
