/*
 * Declares the privacy commands, each taking a contracts request and a cancellation token.
 * CleanBrowserDataAsync takes and returns the same types as IBrowserCleaner.Clean.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Privacy;

/// <summary>Browser privacy audit, confirmed cleanup and the privacy score.</summary>
public interface IPrivacyCommandHandler
{
    Task<GetBrowserPrivacyResponse> GetBrowserPrivacyAsync(GetBrowserPrivacyRequest request, CancellationToken cancellationToken);
    Task<CleanBrowserDataResponse> CleanBrowserDataAsync(CleanBrowserDataRequest request, CancellationToken cancellationToken);
    Task<GetPrivacyScoreResponse> GetPrivacyScoreAsync(GetPrivacyScoreRequest request, CancellationToken cancellationToken);
}
