using LanteLin.Contracts;
using LanteLin.Core.KernelEvidence;

namespace LanteLin.Service.Drivers;

/// <summary>
/// Production evidence-query handler: drains what the driver has already
/// buffered (the drain performs no user-mode kernel work) and builds the redacted
/// evidence projection. Never throws — a failing reader yields an honest
/// <c>Available=false</c> evidence.
/// </summary>
public sealed class KernelEvidenceService : IKernelEvidenceCommandHandler
{
    private readonly IKernelEventReader _reader;

    public KernelEvidenceService(IKernelEventReader reader)
    {
        _reader = reader;
    }

    public Task<GetKernelEvidenceResponse> GetEvidenceAsync(GetKernelEvidenceRequest request, CancellationToken cancellationToken)
    {
        KernelEvidenceDto evidence;
        try
        {
            // Capability is read before draining, so the summary's callback coverage may predate
            // events that arrived during the drain.
            KernelEventCapability capability = _reader.GetCapability();
            IReadOnlyList<KernelSecurityEvent> events = _reader.Drain();
            evidence = KernelEvidenceCorrelator.Build(capability, events);
        }
        catch
        {
            evidence = KernelEvidenceCorrelator.Build(KernelEventCapability.Unavailable, Array.Empty<KernelSecurityEvent>());
        }

        return Task.FromResult(new GetKernelEvidenceResponse(evidence));
    }
}
