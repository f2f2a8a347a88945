namespace LanteLin.Ipc.Client;

using System.ComponentModel;
using LanteLin.Contracts;

/// <summary>
/// Coordinates the three mandatory outcomes and the advisory concerns of the simple view-model,
/// independently per capability, strictly non-blocking.
///
/// <see cref="ObserveAsync"/> launches the independent observations concurrently and returns once
/// they ALL settle, while each observation publishes its own evidence the instant THAT observation
/// resolves. The mandatory outcomes therefore resolve AND display independently: a slow advisory
/// probe can never hold a decided mandatory verdict hostage.
///
/// Every observation is individually wrapped: any failure records that capability as
/// <c>Unknown</c>, which the verdict treats as "not established" — never as healthy, and
/// deliberately distinct from an active refusal (<c>Unhealthy</c>). Nothing here can present an
/// unobserved mandatory capability as protected.
/// </summary>
public sealed class SimpleProtectionCoordinator : INotifyPropertyChanged
{
    // One cycle per observation, replaced by reference. Only the latest cycle publishes,
    // so a cycle that was superseded can never repaint its own stale reads.
    private volatile Cycle _current = new();
    private readonly IServiceControlClient _service;
    private readonly IRealtimeStatusClient _realtime;
    private readonly IClamAvStatusClient _clamAv;
    private readonly ITamperProtectionClient _tamper;
    private readonly IFirewallClient _firewall;
    private readonly IExploitProtectionClient _exploit;

    /// <summary>The point-in-time evidence of ONE observation cycle; the producers fill
    /// it CONCURRENTLY.
    ///
    /// The cycle object is the synchronization boundary: a producer only ever fills the
    /// cycle it was started with. A later observation replaces the coordinator's cycle
    /// BY REFERENCE, so a still-running older cycle keeps filling its own cycle while the
    /// display reads the newer one — evidence from mixed generations is never observed
    /// together.</summary>
    private sealed class Cycle
    {
        /// <summary>
        /// The default value of each field means the observation has not reported yet; Verdict
        /// reads that as Checking, distinct from Unknown.
        /// </summary>
        public volatile SimpleEvidence Service;
        public volatile SimpleEvidence Realtime;
        public volatile SimpleEvidence Capability;
        public volatile SimpleEvidence Tamper;
        public volatile SimpleEvidence Firewall;
        public volatile SimpleEvidence Mitigations;

        // The definition state and freshness timestamp come from THIS cycle's capability
        // read; the weak mitigation names from THIS cycle's mitigation read.
        private volatile string _definitionState;
        /// <summary>
        /// The gate covers the fields that are not volatile and the concern set, so Posture and
        /// ConcernList always copy a consistent snapshot under it.
        /// </summary>
        private readonly object _gate = new();
        private DateTimeOffset? _definitionsUpdatedUtc;
        private readonly HashSet<SimpleConcern> _concerns = new();
        private IReadOnlyList<string> _tamperFindings = Array.Empty<string>();

        // The finding ids shown alongside the finding messages; a SEPARATE list so the
        // message list stays messages only.
        private IReadOnlyList<string> _tamperFindingIds = Array.Empty<string>();
        private IReadOnlyList<string> _weakMitigationNames = Array.Empty<string>();
        public volatile bool CapabilityInitializing;
        public volatile bool DefinitionsUpdating;

        /// <summary>Stores the disabled mitigation names; any name makes the mitigation
        /// evidence unhealthy.</summary>
        public void SetMitigations(IReadOnlyList<string> weakNames)
        {
            // The name list is swapped under the gate before Mitigations is set, so a reader that
            // sees Unhealthy also finds the names that caused it.
            lock (_gate) _weakMitigationNames = weakNames;
            Mitigations = weakNames.Count > 0 ? SimpleEvidence.Unhealthy : SimpleEvidence.Healthy;
        }

        /// <summary>Tamper findings from the SAME observation as Tamper, stored in the
        /// same cycle.</summary>
        public void SetTamperFindings(IReadOnlyList<string> findings,
            IReadOnlyList<string> findingIds)
        {
            lock (_gate)
            {
                _tamperFindings = findings;
                _tamperFindingIds = findingIds;
            }
        }

        /// <summary>Definition state and timestamp from this observation.</summary>
        public void SetDefinitions(string state, DateTimeOffset? updatedUtc)
        {
            // _definitionState is volatile and set outside the gate, so a Posture read between
            // these two writes can pair the new state with the old timestamp.
            _definitionState = state;
            lock (_gate)
            {
                _definitionsUpdatedUtc = updatedUtc;
            }
        }

        public SimplePosture Posture
        {
            get
            {
                DateTimeOffset? updatedUtc;
                IReadOnlyList<string> findings;
                IReadOnlyList<string> findingIds;
                IReadOnlyList<string> weakNames;
                lock (_gate)
                {
                    updatedUtc = _definitionsUpdatedUtc;
                    findings = _tamperFindings;
                    findingIds = _tamperFindingIds;
                    weakNames = _weakMitigationNames;
                }

                // The evidence fields are read after the lock is released, so a producer may
                // change them between the snapshot and this constructor call.
                return new SimplePosture(Service, Realtime, Capability, Tamper, Firewall,
                    Mitigations, weakNames.Count,
                    _definitionState, updatedUtc, findings, weakNames, findingIds,
                    CapabilityInitializing, DefinitionsUpdating);
            }
        }

        /// <summary>Records an advisory concern for this cycle.</summary>
        public void Add(SimpleConcern concern)
        {
            // Duplicates collapse because this is a set, so an observation that adds the same
            // concern twice still shows it once.
            lock (_gate) _concerns.Add(concern);
        }

        /// <summary>The advisory concerns gathered so far, sorted into the
        /// <see cref="SimpleConcern"/> declaration order rather than arrival order.</summary>
        public IReadOnlyList<SimpleConcern> ConcernList
        {
            get
            {
                // The list is copied inside the lock, so callers can enumerate it while producers
                // keep adding.
                lock (_gate) { return [.. _concerns.OrderBy(c => (int)c)]; }
            }
        }

        // One unhealthy mandatory prerequisite decides NeedsAttention immediately; only
        // an all-healthy set decides Protected; while a mandatory observation has not yet
        // reported the verdict stays Checking, and once all have reported without that,
        // it is Unestablished.
        public SimpleVerdict Verdict
        {
            get
            {
                // Any Unhealthy wins first, so one failed prerequisite shows NeedsAttention even
                // while the others are still Checking.
                if (Service == SimpleEvidence.Unhealthy
                    || Realtime == SimpleEvidence.Unhealthy
                    || Capability == SimpleEvidence.Unhealthy)
                    return SimpleVerdict.NeedsAttention;
                if (Service == SimpleEvidence.Healthy
                    && Realtime == SimpleEvidence.Healthy
                    && Capability == SimpleEvidence.Healthy)
                    return SimpleVerdict.Protected;
                // Example: Service Healthy, Realtime Unknown, Capability Healthy gives
                // Unestablished; the same with Realtime still at its default gives Checking.
                return Service == default || Realtime == default || Capability == default
                    ? SimpleVerdict.Checking
                    : SimpleVerdict.Unestablished;
            }
        }

        /// <summary>The mandatory prerequisites that definitively failed (empty when healthy
        /// or not yet established).</summary>
        public IReadOnlyList<SimpleMandatory> Failed
        {
            get
            {
                List<SimpleMandatory> list = [];
                if (Service == SimpleEvidence.Unhealthy) list.Add(SimpleMandatory.Service);
                if (Realtime == SimpleEvidence.Unhealthy) list.Add(SimpleMandatory.RealtimeMonitoring);
                if (Capability == SimpleEvidence.Unhealthy) list.Add(SimpleMandatory.VerdictCapability);
                return list;
            }
        }
    }

    public SimpleProtectionCoordinator(
        IServiceControlClient service,
        IRealtimeStatusClient realtime,
        IClamAvStatusClient clamAv,
        ITamperProtectionClient tamper,
        IFirewallClient firewall,
        IExploitProtectionClient exploit)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _realtime = realtime ?? throw new ArgumentNullException(nameof(realtime));
        _clamAv = clamAv ?? throw new ArgumentNullException(nameof(clamAv));
        _tamper = tamper ?? throw new ArgumentNullException(nameof(tamper));
        _firewall = firewall ?? throw new ArgumentNullException(nameof(firewall));
        _exploit = exploit ?? throw new ArgumentNullException(nameof(exploit));
    }

    /// <summary>Raised when the derived state changes. Fires ONLY for the latest cycle —
    /// a superseded cycle finishing late never repaints.</summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>The current verdict (non-blocking latest derived value).</summary>
    public SimpleVerdict Verdict => _current.Verdict;

    /// <summary>The mandatory prerequisites that definitively failed (empty when healthy).</summary>
    public IReadOnlyList<SimpleMandatory> FailedMandatory => _current.Failed;

    /// <summary>The advisory concerns gathered so far.</summary>
    public IReadOnlyList<SimpleConcern> Concerns => _current.ConcernList;

    /// <summary>Latest available read-only context, never blocking the verdict (definition
    /// recency, background-refresh activity, observed tamper findings).</summary>
    public SimplePosture Posture => _current.Posture;

    /// <summary>Runs the six independent observations concurrently and returns once they all
    /// settle. Each observation publishes on its own as it resolves, so one slow capability
    /// cannot delay another's display.</summary>
    public Task ObserveAsync(CancellationToken cancellationToken = new()) =>
        ObserveAsync(false, cancellationToken);

    // Optionally requests a fresh tamper rescan instead of the stored tamper status.
    public async Task ObserveAsync(bool freshTamper, CancellationToken cancellationToken = new())
    {
        // A new cycle starts with every evidence field at its default, so swapping it in and
        // publishing right away shows Checking rather than the previous cycle's verdict.
        Cycle cycle = new();
        // The swap must come before any observation starts, otherwise an observation could finish
        // while the old cycle is still current and its Publish would be dropped.
        _current = cycle;
        Publish(cycle);

        // Each observation is evaluated and published INDEPENDENTLY as it resolves; a
        // failure maps to Unknown for that capability only, while the others keep recording.
        Task[] observations =
        [
            ObserveServiceAsync(cycle, cancellationToken),
            ObserveRealtimeAsync(cycle, cancellationToken),
            ObserveCapabilityAsync(cycle, cancellationToken),
            ObserveTamperAsync(cycle, freshTamper, cancellationToken),
            ObserveFirewallAsync(cycle, cancellationToken),
            ObserveMitigationsAsync(cycle, cancellationToken),
        ];

        // Every observation catches its own exceptions, so WhenAll normally completes without
        // faulting; cancellation surfaces as Unknown evidence, not as a thrown exception.
        await Task.WhenAll(observations).ConfigureAwait(false);
    }

    private async Task ObserveServiceAsync(Cycle cycle, CancellationToken ct)
    {
        try
        {
            // Reachability only: a successful status read means the service is up and
            // answering. Any failure is Unknown for THIS capability — never healthy, and
            // never an invented failure. The status payload is not retained because the
            // verdict needs reachability only.
            await _service.GetServiceStatusAsync(ct).ConfigureAwait(false);
            cycle.Service = SimpleEvidence.Healthy;
        }
        catch
        {
            cycle.Service = SimpleEvidence.Unknown;
        }
        Publish(cycle);
    }

    private async Task ObserveRealtimeAsync(Cycle cycle, CancellationToken ct)
    {
        try
        {
            var r = await _realtime.GetRealtimeStatusAsync(ct).ConfigureAwait(false);
            // Only an Active monitoring state reads healthy; any other reported state is
            // unhealthy.
            cycle.Realtime = r.Status.MonitoringState == RealtimeMonitoringState.Active
                ? SimpleEvidence.Healthy
                : SimpleEvidence.Unhealthy;
        }
        catch
        {
            // Unknown — a failed read is "not established", never unprotected.
            cycle.Realtime = SimpleEvidence.Unknown;
        }
        Publish(cycle);
    }

    // Verdict capability = an enabled, reachable ClamAV whose definition database is present.
    // An Outdated database is informational ONLY (a concern, never a verdict flip); a failed
    // read is Unknown — never healthy, and never an invented unhealthy verdict or concern.
    private async Task ObserveCapabilityAsync(Cycle cycle, CancellationToken ct)
    {
        try
        {
            var r = await _clamAv.GetClamAvStatusAsync(ct).ConfigureAwait(false);
            cycle.Capability = MapCapability(r.Status);
            // Initializing only counts while the engine is unreachable; once it answers, the flag
            // is cleared even if the DTO still reports Initializing.
            cycle.CapabilityInitializing = r.Status.Initializing && !r.Status.Reachable;
            cycle.DefinitionsUpdating = r.Status.Updating;
            // The freshness timestamp from THIS observation.
            cycle.SetDefinitions(r.Status.DefinitionState, r.Status.DefinitionsUpdatedUtc);
            if (IsDefinitionsOutdatedConcern(r.Status))
                // Outdated definitions earn an informational concern and NEVER a verdict flip.
                cycle.Add(SimpleConcern.DefinitionsOutdated);
        }
        catch
        {
            // Unknown — NEVER healthy.
            cycle.Capability = SimpleEvidence.Unknown;
        }
        Publish(cycle);
    }

    private async Task ObserveTamperAsync(Cycle cycle, bool fresh, CancellationToken ct)
    {
        try
        {
            // A fresh rescan only when the caller asks for one; otherwise the stored status.
            TamperStatusDto incoming = fresh
                ? (await _tamper.RescanTamperAsync(ct).ConfigureAwait(false)).Status
                : (await _tamper.GetTamperStatusAsync(ct).ConfigureAwait(false)).Status;

            // Read-only context from the SAME observation, stored in the same cycle as the
            // tamper evidence below: up to six concern findings.
            IReadOnlyList<TamperPostureFindingDto> concernFindings = incoming.PostureFindings
                .Where(f => f.IsConcern)
                .Take(6)
                .ToList();
            cycle.SetTamperFindings(
                [.. concernFindings.Select(f => f.Message)],
                [.. concernFindings.Select(f => f.Id)]);

            // A completed check that found concerns is a tamper concern; Healthy is healthy;
            // anything else is not established.
            if (string.Equals(incoming.PostureStatus, "Concerns", StringComparison.OrdinalIgnoreCase))
            {
                cycle.Tamper = SimpleEvidence.Unhealthy;
                cycle.Add(SimpleConcern.TamperPosture);
            }
            else
            {
                cycle.Tamper = string.Equals(incoming.PostureStatus, "Healthy", StringComparison.OrdinalIgnoreCase)
                    ? SimpleEvidence.Healthy
                    : SimpleEvidence.Unknown;
            }
        }
        catch
        {
            // Unknown. Never healthy and never tampered from a failed read.
            cycle.Tamper = SimpleEvidence.Unknown;
        }
        Publish(cycle);
    }

    private async Task ObserveFirewallAsync(Cycle cycle, CancellationToken ct)
    {
        try
        {
            var r = await _firewall.GetFirewallStatusAsync(ct).ConfigureAwait(false);
            // ONLY a definite Healthy is healthy; Degraded is unhealthy with a concern; any
            // other value is not established.
            if (string.Equals(r.Status.HealthStatus, "Degraded", StringComparison.OrdinalIgnoreCase))
            {
                cycle.Firewall = SimpleEvidence.Unhealthy;
                cycle.Add(SimpleConcern.WindowsFirewall);
            }
            else
            {
                cycle.Firewall = string.Equals(r.Status.HealthStatus, "Healthy", StringComparison.OrdinalIgnoreCase)
                    ? SimpleEvidence.Healthy
                    : SimpleEvidence.Unknown;
            }
        }
        catch
        {
            cycle.Firewall = SimpleEvidence.Unknown;
        }
        Publish(cycle);
    }

    private async Task ObserveMitigationsAsync(Cycle cycle, CancellationToken ct)
    {
        try
        {
            var r = await _exploit.GetExploitProtectionStatusAsync(ct).ConfigureAwait(false);
            // The disabled system mitigations, by name.
            List<string> list = r.Status.SystemMitigations
                .Where(m => !m.Enabled)
                .Select(m => m.Name)
                .Take(8) // never a flood of names
                .ToList();
            // Any disabled mitigation makes the evidence unhealthy and raises a concern.
            cycle.SetMitigations(list);
            if (list.Count > 0)
                cycle.Add(SimpleConcern.SystemExploitMitigations);
        }
        catch
        {
            // On failure the earlier name list stays in place, but a fresh cycle starts with an
            // empty one, so no stale names carry over.
            cycle.Mitigations = SimpleEvidence.Unknown;
        }
        Publish(cycle);
    }

    // Verdict capability from one ClamAV status read.
    internal static SimpleEvidence MapCapability(ClamAvStatusDto s)
    {
        if (!s.Enabled) return SimpleEvidence.Unhealthy; // protection off = not available
        if (!s.Reachable)
        {
            // An enabled capability that is still initializing is not yet established,
            // not a dead capability.
            if (s.Initializing)
                return SimpleEvidence.Unknown;
            return SimpleEvidence.Unhealthy; // Enabled but not answering = it failed
        }
        // An Outdated database is informational ONLY; Missing definitions are unhealthy; an
        // unrecognized value stays Unknown (never healthy, never an invented unhealthy verdict).
        return s.DefinitionState switch
        {
            "Fresh" or "Outdated" => SimpleEvidence.Healthy,
            "Missing" => SimpleEvidence.Unhealthy,
            _ => SimpleEvidence.Unknown, // not established
        };
    }

    /// <summary>Whether this status read earns the informational "definitions are outdated"
    /// concern: ONLY a reachable, Enabled capability whose definition state is EXACTLY
    /// "Outdated".</summary>
    internal static bool IsDefinitionsOutdatedConcern(ClamAvStatusDto s) =>
        s.Enabled && s.Reachable &&
        string.Equals(s.DefinitionState, "Outdated", StringComparison.Ordinal);

    /// <summary>
    /// The one publish edge: a late observation from a SUPERSEDED cycle must not raise
    /// PropertyChanged, or it would repaint over the fresh verdict.
    /// </summary>
    private void Publish(Cycle cycle)
    {
        // A superseded cycle still updates its own fields but never notifies, so a late result
        // cannot repaint the newer cycle's display.
        if (!ReferenceEquals(cycle, _current)) return;
        PropertyChangedEventHandler propertyChanged = PropertyChanged;
        if (propertyChanged == null) return;
        // PropertyChanged is raised on whichever thread finished the observation, not marshalled
        // to a UI thread.
        propertyChanged(this, new PropertyChangedEventArgs("Verdict"));
        propertyChanged(this, new PropertyChangedEventArgs("FailedMandatory"));
        propertyChanged(this, new PropertyChangedEventArgs("Concerns"));
        propertyChanged(this, new PropertyChangedEventArgs("Posture"));
    }
}
