using LanteLin.Contracts;

namespace LanteLin.Core.Diagnostics;

/// <summary>Product health checks and the redacted support bundle.</summary>
public interface IProductHealthCommandHandler
{
    Task<GetProductHealthResponse> GetHealthAsync(GetProductHealthRequest request, CancellationToken cancellationToken);
    Task<GetSupportBundleResponse> GetSupportBundleAsync(GetSupportBundleRequest request, CancellationToken cancellationToken);
}
