using LanteLin.Contracts;

namespace LanteLin.Core.KernelEvidence;

/// <summary>Redacted kernel evidence projection (advisory, no verdict).</summary>
public interface IKernelEvidenceCommandHandler
{
    Task<GetKernelEvidenceResponse> GetEvidenceAsync(GetKernelEvidenceRequest request, CancellationToken cancellationToken);
}
