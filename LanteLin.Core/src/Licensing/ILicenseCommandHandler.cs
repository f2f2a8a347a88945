using LanteLin.Contracts;

namespace LanteLin.Core.Licensing;

/// <summary>GetLicenseInfo: the licensed edition, status and enabled features.</summary>
public interface ILicenseCommandHandler
{
    Task<GetLicenseInfoResponse> GetAsync(GetLicenseInfoRequest request, CancellationToken ct);
}
