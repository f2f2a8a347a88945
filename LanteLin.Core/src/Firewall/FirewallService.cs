/*
 * Produces one FirewallStatus per scan. Scans are serialized by a gate, and each reads the profile
 * snapshot, then the service state, and feeds both into the health and recommendation evaluators.
 * The status is stamped with the time, passed to the optional audit recorder and only then
 * published as the last result. Read failures become Unavailable or Unknown values instead of
 * exceptions, so a scan still yields a status.
 */
using LanteLin.Core.Hosting;

namespace LanteLin.Core.Firewall;

/// <summary>
/// Read-only firewall scan: takes the profile snapshot and the service state, runs the health and
/// recommendation evaluators, records posture changes and keeps the result for later reads.
/// </summary>
public sealed class FirewallService : IFirewallService
{
    private readonly IFirewallStatusProvider _statusProvider;
    private readonly IFirewallServiceStateProvider _serviceStateProvider;
    private readonly IServiceLog _log;
    private readonly Func<DateTimeOffset> _nowUtc;
    private readonly IFirewallAuditRecorder? _auditRecorder;
    private readonly SemaphoreSlim _scanGate = new(1, 1);
    /// <summary>
    /// Volatile so LastResult can be read without taking the gate; it stays null until the first
    /// scan completes.
    /// </summary>
    private volatile FirewallStatus? _last;

    public FirewallService(
        IFirewallStatusProvider statusProvider,
        IFirewallServiceStateProvider serviceStateProvider,
        IServiceLog? log = null,
        Func<DateTimeOffset>? nowUtc = null,
        IFirewallAuditRecorder? auditRecorder = null)
    {
        _statusProvider = statusProvider ?? throw new ArgumentNullException(nameof(statusProvider));
        _serviceStateProvider = serviceStateProvider ?? throw new ArgumentNullException(nameof(serviceStateProvider));
        _log = log ?? NullServiceLog.Instance;
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
        _auditRecorder = auditRecorder;
    }

    /// <inheritdoc />
    public FirewallStatus? LastResult => _last;

    /// <inheritdoc />
    public async Task<FirewallStatus> ScanAsync(CancellationToken cancellationToken)
    {
        await _scanGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            FirewallSnapshot snapshot;
            try
            {
                snapshot = await _statusProvider.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.Warn($"[Firewall] Status read failed: {ex.Message}");
                // An Unavailable snapshot with no profiles and empty rule summaries lets the
                // evaluators below still run after a failed read.
                snapshot = new FirewallSnapshot(
                    FirewallProviderStatus.Unavailable, Array.Empty<FirewallProfileState>(), FirewallRuleSummary.Empty,
                    Array.Empty<FirewallProfileRuleSummary>(), false, "Firewall status could not be read.");
            }

            FirewallServiceState serviceState;
            try
            {
                serviceState = _serviceStateProvider.GetState();
            }
            catch
            {
                // The bare catch turns any exception from the synchronous state read into Unknown,
                // cancellation included.
                serviceState = FirewallServiceState.Unknown;
            }

            // Health depends only on the provider status and profiles. Recommendations also weigh
            // the per-profile rule summaries, whether those were read, and the service state.
            var health = FirewallHealthEvaluator.Evaluate(snapshot.Status, snapshot.Profiles);
            var recommendations = FirewallRecommendationEvaluator.Evaluate(
                snapshot.Status, snapshot.Profiles, snapshot.ProfileRules, snapshot.RuleSummaryAvailable, serviceState);

            var status = new FirewallStatus(
                snapshot.Status,
                snapshot.Profiles,
                snapshot.GlobalRules,
                snapshot.ProfileRules,
                snapshot.RuleSummaryAvailable,
                health,
                serviceState,
                recommendations,
                _nowUtc(),
                snapshot.Message);

            // Recording comes before publishing. If the recorder throws, the exception leaves the
            // scan and the previous result stays in place.
            _auditRecorder?.Record(status);
            _last = status;
            return status;
        }
        finally
        {
            _scanGate.Release();
        }
    }
}
