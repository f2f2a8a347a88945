namespace LanteLin.Core.Update;

/// <summary>The governed update transport: HTTPS to an allow-listed host only, bounded, no redirects.</summary>
public interface IGovernedUpdateFetcher
{
    Task<UpdateFetchResult> FetchBytesAsync(Uri url, long maxBytes, CancellationToken cancellationToken);
    Task<UpdateFetchResult> DownloadToAsync(Uri url, long exactBytes, Stream destination, CancellationToken cancellationToken);
}
