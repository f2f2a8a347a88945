using LanteLin.Contracts;

namespace LanteLin.Core.ScanIntelligence;

/// <summary>Supplies the detections the scan-intelligence view is computed from.</summary>
public interface IScanIntelligenceProvider
{
    Task<IReadOnlyList<DetectionRecord>> GetDetectionsAsync(CancellationToken cancellationToken);
}

/// <summary>The scan-intelligence command of the control pipe.</summary>
public interface IScanIntelligenceCommandHandler
{
    Task<GetScanIntelligenceResponse> GetAsync(GetScanIntelligenceRequest request, CancellationToken cancellationToken);
}
