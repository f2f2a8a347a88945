/*
 * Answers a scan-intelligence request by loading every detection from the provider and passing
 * them, with the current time, to ScanIntelligenceCalculator.Compute. The clock is injectable and
 * defaults to UTC now. Any exception from the provider, cancellation included, yields the empty
 * summary instead of an error.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.ScanIntelligence;

public sealed class ScanIntelligenceCommandHandler : IScanIntelligenceCommandHandler
{
    private readonly IScanIntelligenceProvider _provider;
    private readonly Func<DateTimeOffset> _nowUtc;

    public ScanIntelligenceCommandHandler(IScanIntelligenceProvider provider, Func<DateTimeOffset>? nowUtc = null)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _nowUtc = nowUtc ?? (static () => DateTimeOffset.UtcNow);
    }

    public async Task<GetScanIntelligenceResponse> GetAsync(GetScanIntelligenceRequest request, CancellationToken cancellationToken)
    {
        IReadOnlyList<DetectionRecord> detections;
        try
        {
            detections = await _provider.GetDetectionsAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // No detection store configured, or a read failure — present an honest empty view.
            detections = Array.Empty<DetectionRecord>();
        }

        return new GetScanIntelligenceResponse(ScanIntelligenceCalculator.Compute(detections, _nowUtc()));
    }
}
