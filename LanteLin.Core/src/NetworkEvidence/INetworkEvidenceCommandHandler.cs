using LanteLin.Contracts;

namespace LanteLin.Core.NetworkEvidence;

/// <summary>Observe-only network connection evidence (metadata, never payload).</summary>
public interface INetworkEvidenceCommandHandler
{
    Task<GetNetworkEvidenceResponse> GetNetworkEvidenceAsync(GetNetworkEvidenceRequest request, CancellationToken cancellationToken);
}
