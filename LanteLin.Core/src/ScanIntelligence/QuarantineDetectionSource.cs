/*
 * Reads quarantined items from the quarantine handler and maps each one to a detection record on
 * every call, so results reflect the store at that moment.
 */
namespace LanteLin.Core.ScanIntelligence;

/// <summary>Default <see cref="IScanIntelligenceProvider"/> reading persisted detections from the quarantine store.</summary>
public sealed class QuarantineDetectionSource : IScanIntelligenceProvider
{
    private readonly LanteLin.Core.Quarantine.IQuarantineCommandHandler _quarantine;
    public QuarantineDetectionSource(LanteLin.Core.Quarantine.IQuarantineCommandHandler quarantine) => _quarantine = quarantine ?? throw new ArgumentNullException(nameof(quarantine));

    public async Task<IReadOnlyList<DetectionRecord>> GetDetectionsAsync(CancellationToken cancellationToken)
    {
        // A default-constructed request is sent, so its default settings decide which items come
        // back.
        var list = await _quarantine.ListAsync(new LanteLin.Contracts.ListQuarantineRequest(), cancellationToken).ConfigureAwait(false);
        // Category becomes its enum name via ToString, not its numeric value.
        return list.Items.Select(i => new DetectionRecord(i.DetectedAt, i.ThreatName, i.Category.ToString(), i.OriginalPath, i.EngineName)).ToArray();
    }
}
