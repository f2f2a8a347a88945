/*
 * Forwards each scanner threat to the quarantine service as a detection, so deduplication and any
 * automatic move happen there.
 */
using LanteLin.Core.Scanning;

namespace LanteLin.Core.Quarantine;

public sealed class QuarantineThreatHandler(IQuarantineService service) : IThreatHandler
{
    private readonly IQuarantineService _service = service ?? throw new ArgumentNullException(nameof(service));

    public async Task HandleThreatAsync(ThreatRecord threat, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(threat);

        // No hash is passed, so the service hashes the file itself when it exists; a missing
        // threat name becomes Unknown.
        var candidate = new QuarantineCandidate(
            OriginalPath: threat.Path,
            ThreatName: threat.ThreatName ?? "Unknown",
            EngineName: threat.EngineName,
            Category: threat.Category,
            Severity: threat.Severity,
            DetectedAt: threat.DetectedAt,
            Sha256: null);

        await _service.RecordDetectionAsync(candidate, cancellationToken).ConfigureAwait(false);
    }
}
