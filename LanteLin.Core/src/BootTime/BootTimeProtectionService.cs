using LanteLin.Contracts;

namespace LanteLin.Core.BootTime;

/// <summary>
/// Boot-time protection posture: whether the kernel driver is set to start early (Boot/System),
/// whether it is loaded, healthy and has its callback registered, and whether its coverage has been
/// continuous since the system booted. The first check of each boot is recorded as boot-session
/// evidence. Posture, evidence and health only — not an ELAM/pre-Windows boot scanner; with no
/// driver everything degrades to "unavailable".
/// </summary>
public sealed class BootTimeProtectionService : IBootTimeProtectionCommandHandler
{
    /// <summary>Two boot-time readings this close apart are the same boot (the clock-derived boot time jitters).</summary>
    private static readonly TimeSpan SameBootTolerance = TimeSpan.FromMinutes(2);
    private const int HistoryMax = 50;

    private readonly IBootEnvironment _environment;
    private readonly IKernelBootProbe _probe;
    private readonly JsonBootSessionEvidenceStore _store;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();

    public BootTimeProtectionService(IBootEnvironment environment, IKernelBootProbe probe,
        JsonBootSessionEvidenceStore store, Func<DateTimeOffset>? now = null)
    {
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public Task<GetBootTimeStatusResponse> GetStatusAsync(GetBootTimeStatusRequest request, CancellationToken cancellationToken)
    {
        var env = _environment.Read();
        var facts = _probe.Probe();
        var sessionId = ObserveSession(env, facts);

        bool configured = env.StartMode is BootStartMode.Boot or BootStartMode.System;
        bool earlyStartReady = configured && facts.DriverAvailable && facts.LoadOk;
        // Coverage is continuous when the driver has been observing since (about) the boot itself.
        var continuity = !facts.DriverAvailable || facts.DriverObservingSinceUtc is null
            ? BootCoverageContinuity.Unknown
            : facts.DriverObservingSinceUtc.Value - env.SystemBootTimeUtc <= SameBootTolerance
                ? BootCoverageContinuity.Continuous
                : BootCoverageContinuity.Interrupted;
        bool degraded = !facts.DriverAvailable || !facts.DriverHealthy || !facts.CallbackRegistered;

        string status = !facts.DriverAvailable
            ? env.StartMode == BootStartMode.NotInstalled
                ? "Kernel driver not installed — boot-time protection unavailable (user-mode protection only)."
                : "Kernel driver not loaded — boot-time protection unavailable (user-mode protection only)."
            : !configured
                ? $"Kernel driver loaded but set to start '{env.StartMode}' — not configured for early start."
                : degraded
                    ? "Early start configured, but the driver is degraded (unhealthy or callback not registered)."
                    : continuity == BootCoverageContinuity.Continuous
                        ? "Early start active — driver coverage continuous since boot."
                        : "Early start configured; driver coverage did not start with this boot.";

        return Task.FromResult(new GetBootTimeStatusResponse(new BootTimeStatusDto(
            Configured: configured,
            EarlyStartReady: earlyStartReady,
            StartMode: env.StartMode,
            DriverAvailable: facts.DriverAvailable,
            DriverHealthy: facts.DriverHealthy,
            CallbackActive: facts.CallbackRegistered,
            Continuity: continuity,
            Degraded: degraded,
            BootSessionId: sessionId,
            SystemBootTimeUtc: env.SystemBootTimeUtc,
            DriverObservingSinceUtc: facts.DriverObservingSinceUtc,
            StatusText: status)));
    }

    public Task<GetBootSessionHistoryResponse> GetHistoryAsync(GetBootSessionHistoryRequest request, CancellationToken cancellationToken)
    {
        // The current boot is recorded first, so history is never missing the running session.
        ObserveSession(_environment.Read(), _probe.Probe());
        return Task.FromResult(new GetBootSessionHistoryResponse(_store.Read(HistoryMax)));
    }

    /// <summary>
    /// Returns the id of the current boot session, appending its evidence the first time this boot
    /// is seen (across service restarts too, by matching the stored boot time).
    /// </summary>
    private string ObserveSession(BootEnvironmentInfo env, KernelBootFacts facts)
    {
        lock (_gate)
        {
            var latest = _store.Read(1).FirstOrDefault();
            if (latest is not null && (latest.SystemBootTimeUtc - env.SystemBootTimeUtc).Duration() <= SameBootTolerance)
                return latest.BootSessionId;

            var id = "boot-" + env.SystemBootTimeUtc.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'");
            _store.Append(new BootSessionEvidenceDto(
                BootSessionId: id,
                SystemBootTimeUtc: env.SystemBootTimeUtc,
                FirstObservedUtc: _now(),
                StartMode: env.StartMode,
                DriverAvailableAtFirstCheck: facts.DriverAvailable,
                CallbackActiveAtFirstCheck: facts.CallbackRegistered,
                Note: facts.DriverAvailable ? "First check of this boot." : "First check of this boot; kernel driver unavailable."));
            return id;
        }
    }
}
