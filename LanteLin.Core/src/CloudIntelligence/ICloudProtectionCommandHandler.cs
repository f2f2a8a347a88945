/*
 * Contract for cloud protection commands: reporting status, checking one hash's reputation and
 * setting cloud protection, each taking a request and a cancellation token.
 */
using LanteLin.Contracts;
namespace LanteLin.Core.CloudIntelligence;
public interface ICloudProtectionCommandHandler
{
    Task<GetCloudProtectionStatusResponse> GetStatusAsync(GetCloudProtectionStatusRequest request, CancellationToken cancellationToken);
    Task<CheckHashReputationResponse> CheckHashAsync(CheckHashReputationRequest request, CancellationToken cancellationToken);
    Task<SetCloudProtectionResponse> SetCloudProtectionAsync(SetCloudProtectionRequest request, CancellationToken cancellationToken);
}
