using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using LanteLin.Contracts;
using LanteLin.Kernel.Contracts;

namespace LanteLin.Service.Drivers;

/// <summary>
/// Starts, stops, and supervises the LanteLinKernel driver service. It owns no Platform
/// SDK type: it drives an injected <see cref="IKernelServiceController"/> (native composition
/// supplies the Win32 backend) and a <see cref="IKernelDriverClient"/>, and it is the single
/// writer of the runtime state while the service runs. External tools query state only.
/// </summary>
[SupportedOSPlatform("windows")]
[SuppressMessage("Maintainability", "CA1508", Justification = "The final STOPPED guard is reachable through the anonymous ASYNC REVALIDATION so the analyzer's static model of two interleaved async paths over shared fields concludes the guard is dead")]
public sealed partial class KernelDriverLifecycle : IKernelEvidenceLossReporter, IDisposable
{
    public static readonly TimeSpan RevalidationInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ServiceStartTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ServiceStopTimeout = TimeSpan.FromSeconds(30); // A real stop is not immediate.
    public const int CircuitBreakerThreshold = 3;
    public static readonly TimeSpan StalenessWindow = TimeSpan.FromMinutes(5);

    private readonly IKernelServiceController _scm;
    private readonly KernelIdentityGate _identityGate;
    private readonly KernelCapabilityGate _capabilityGate;
    private readonly IKernelDriverClient _client;
    private readonly IKernelEvidenceAuthorityControl _authority;
    private readonly IKernelActivationAuthority _activationAuthority;
    private readonly IKernelActivationIntent _intent;
    private readonly TimeProvider _time;
    private readonly Action<string>? _log;

    /// <summary>Transition and status access are mutually exclusive: a status read returns one
    /// committed state, never a state being derived.</summary>
    private readonly SemaphoreSlim _transitionGate = new(1, 1);
    private readonly object _snapshotLock = new();
    private DriverRuntimeState _state = DriverRuntimeState.DriverAbsent;
    private DriverScmState _scmState;
    private DriverReasonCode _reason = DriverReasonCode.ScmServiceAbsent;
    private bool _identityEstablished;
    private bool _capabilityEstablished;
    private string? _driverVersion;
    private uint? _abiVersion;
    private string? _signerAuthority;
    private int _consecutiveFailures;
    private bool _held;
    private List<DriverGateStepDto> _steps = new();
    private DriverGateEvaluationState _gateState = DriverGateEvaluationState.NotEvaluated;
    private DateTimeOffset _lastTransitionUtc;
    private long _sequence;
    private CancellationTokenSource? _revalidationCts;
    private Task? _revalidationTask;
    private int _revalidationTicks;

    public KernelDriverLifecycle(
        IKernelServiceController scm,
        KernelIdentityGate identityGate,
        KernelCapabilityGate capabilityGate,
        IKernelDriverClient client,
        IKernelEvidenceAuthorityControl authority,
        IKernelActivationAuthority activationAuthority,
        IKernelActivationIntent intent,
        TimeProvider? time = null,
        Action<string>? log = null)
    {
        _log = log;
        _scm = scm;
        _identityGate = identityGate;
        _capabilityGate = capabilityGate;
        _client = client;
        _authority = authority;
        _activationAuthority = activationAuthority;
        _intent = intent;
        _time = time ?? TimeProvider.System;
        _lastTransitionUtc = _time.GetUtcNow();
    }

    /// <summary>Evaluate driver identity, activation intent, and correspondence. Honest STANDBY
    /// when identity fails or the driver has not requested activation; ACTIVE only when every
    /// gate passes and the authority is granted. A circuit-breaker hold surfaces the transition.
    /// A START trigger clears both the breaker and the hold flag so an operator-caused fault
    /// (missing path, unsigned bits) does not permanently lock the lifecycle out.</summary>
    public void Evaluate(LifecycleTrigger trigger)
    {
        // The 60 s wait bounds how long a caller blocks behind a running transition or
        // revalidation cycle; on timeout the trigger is dropped, not queued, so a later Evaluate
        // must re-derive state.
        if (!_transitionGate.Wait(TimeSpan.FromSeconds(60)))
        {
            // An owner transition (or its revalidation jiggle) already holds the gate. Never
            // force a second one — the device and SCM are single-writer resources.
            return;
        }
        try
        {
            // Reset runs inside the gate so clearing the breaker cannot interleave with a
            // transition that is counting failures.
            if (trigger == LifecycleTrigger.Start)
            {
                Reset(trigger); // Operator START is the explicit breaker/hold recovery.
            }
            // While held, no SCM or device call is made; the state is re-committed as Faulted so
            // status stays fresh and names the hold.
            if (_held)
            {
                Snapshot(DriverRuntimeState.Faulted, _scmState, DriverReasonCode.CircuitBreakerHold);
                return;
            }
            DeriveAndAdvance();
        }
        catch
        {
            RevokeAuthority();
            Snapshot(DriverRuntimeState.Faulted, _scmState, DriverReasonCode.DeviceQueryFailed);
        }
        finally
        {
            _transitionGate.Release();
        }
    }

    private void ResetGateRecord()
    {
        lock (_snapshotLock)
        {
            _steps = new();
            _gateState = DriverGateEvaluationState.NotEvaluated;
        }
    }

    private void SetGateState(DriverGateEvaluationState state)
    {
        lock (_snapshotLock)
        {
            _gateState = state;
        }
    }

    private void DeriveAndAdvance()
    {
        // The SCM config decides everything below; a missing or mismatched service short-circuits
        // before intent, start or identity work.
        var (scmConfig, configReason) = _scm.QueryConfig("LanteLinKernel");
        DriverScmState scmState = scmConfig is not null ? DriverScmState.Ok
            : configReason == DriverReasonCode.ScmServiceAbsent ? DriverScmState.Absent
            : configReason == DriverReasonCode.ScmConfigMismatch ? DriverScmState.Mismatch
            : DriverScmState.QueryFailed;

        if (scmConfig is null)
        {
            RevokeAuthority();
            ResetGateRecord();
            Snapshot(DriverRuntimeState.DriverAbsent, scmState, configReason);
            return;
        }

        bool requested = _intent.IsActivationRequested();
        // A denied activation goes through full deactivation, which may also stop the service,
        // rather than a plain revoke.
        if (!_activationAuthority.MayActivate(requested, out DriverReasonCode intentReason))
        {
            DeactivateInternal(safetyDriven: true);
            ResetGateRecord();
            Snapshot(DriverRuntimeState.DriverAbsent, scmState, intentReason);
            return;
        }

        var (runState, stateReason) = _scm.QueryState("LanteLinKernel");
        if (stateReason != DriverReasonCode.Ok)
        {
            RevokeAuthority();
            ResetGateRecord();
            Snapshot(DriverRuntimeState.DriverAbsent, scmState, stateReason);
            return;
        }
        // Only a non-running service is started; an already running one goes straight to the
        // identity and capability checks.
        if (runState != KernelServiceRunState.Running)
        {
            var startReason = _scm.Start("LanteLinKernel", ServiceStartTimeout);
            if (startReason != DriverReasonCode.Ok)
            {
                RevokeAuthority();
                ResetGateRecord();
                // Start failures reach CountFailure, but only arm, read-back, capability and
                // identity reasons increment the breaker, so SCM start errors alone never hold the
                // lifecycle.
                CountFailure(startReason);
                Snapshot(DriverRuntimeState.Faulted, scmState, startReason);
                return;
            }
        }

        var identity = _identityGate.Evaluate();
        lock (_snapshotLock)
        {
            // Identity steps replace the step list and capability steps are appended below, so a
            // status read shows one pass's steps in gate order.
            _steps = new(identity.Steps);
            _identityEstablished = identity.Established;
            _signerAuthority = identity.SignerSubject;
            _gateState = DriverGateEvaluationState.Evaluated;
        }
        // A failed identity skips capability, so capability fields keep the values from the
        // previous pass.
        if (!identity.Established)
        {
            RevokeAuthority();
            SetGateState(DriverGateEvaluationState.Blocked);
            Snapshot(DriverRuntimeState.AuthorityMissing, scmState, identity.Reason);
            return;
        }

        var capability = _capabilityGate.Evaluate();
        lock (_snapshotLock)
        {
            _steps.AddRange(capability.Steps);
            _capabilityEstablished = capability.Established;
            _driverVersion = capability.DriverVersion;
            _abiVersion = capability.AbiVersion;
        }
        if (!capability.Established)
        {
            RevokeAuthority();
            SetGateState(DriverGateEvaluationState.Blocked);
            Snapshot(DriverRuntimeState.AuthorityMissing, scmState, capability.Reason);
            return;
        }

        // Both intermediate states are committed in order so the transition log records each stage
        // before arming.
        Snapshot(DriverRuntimeState.IdentityVerified, scmState, DriverReasonCode.Ok);
        Snapshot(DriverRuntimeState.ServiceRunning, scmState, DriverReasonCode.Ok);

        if (!Arm())
        {
            RevokeAuthority();
            SetGateState(DriverGateEvaluationState.Failed);
            CountFailure(DriverReasonCode.ActivationArmFailed);
            Snapshot(DriverRuntimeState.Faulted, scmState, DriverReasonCode.ActivationArmFailed);
            return;
        }

        // Arm reporting success is not trusted on its own; the driver must show both callbacks
        // registered and a Healthy state before authority is granted.
        if (!ReadBackConfirmsArmed())
        {
            DisarmBestEffort();
            RevokeAuthority();
            SetGateState(DriverGateEvaluationState.Failed);
            CountFailure(DriverReasonCode.ActivationReadbackFailed);
            Snapshot(DriverRuntimeState.Faulted, scmState, DriverReasonCode.ActivationReadbackFailed);
            return;
        }

        // Grant happens last, after every check, and the failure count is cleared only on a full
        // success.
        _authority.Grant();
        _consecutiveFailures = 0;
        SetGateState(DriverGateEvaluationState.Active);
        Snapshot(DriverRuntimeState.Active, scmState, DriverReasonCode.Ok);
        StartRevalidation();
    }

    // Cancellable revalidation timer. 15 s is well inside the 5-minute staleness window.
    private void StartRevalidation()
    {
        // A loop already exists from an earlier activation; it is kept rather than started twice.
        if (_revalidationTask is not null) return;
        _revalidationCts = new CancellationTokenSource();
        var token = _revalidationCts.Token;
        _revalidationTask = Task.Run(async () =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // The token cancels the delay too, so StopRevalidation is not stuck for up to
                    // 15 s.
                    await Task.Delay(RevalidationInterval, token).ConfigureAwait(false);
                    if (token.IsCancellationRequested) break;
                    RevalidateOnce();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                // Never throw out of a background task.
            }
        }, token);
    }

    private void StopRevalidation()
    {
        // Fields are cleared before cancelling so a StartRevalidation after this point starts a
        // fresh loop.
        var cts = _revalidationCts;
        var task = _revalidationTask;
        _revalidationCts = null;
        _revalidationTask = null;
        if (cts is null) return;
        try
        {
            cts.Cancel();
            // The wait is bounded at 5 s; a cycle stuck in a client call is abandoned rather than
            // blocking deactivation.
            task?.Wait(TimeSpan.FromSeconds(5));
        }
        catch
        {
        }
        finally
        {
            cts.Dispose();
        }
    }

    /// <summary>One bounded revalidation cycle. Tolerant: never throws out of its caller.</summary>
    internal DriverReasonCode RevalidateOnce()
    {
        // Nothing to revalidate without authority; never block behind a transition in flight.
        if (!_authority.IsGranted) return DriverReasonCode.Ok;
        // A zero timeout skips the tick when a transition holds the gate; the next tick 15 s later
        // tries again.
        if (!_transitionGate.Wait(TimeSpan.Zero)) return DriverReasonCode.Ok; // Owner transition in flight.
        try
        {
            _revalidationTicks++;
            var availability = _client.GetAvailability();
            if (availability != KernelDriverAvailability.Available)
            {
                return Lose(DriverReasonCode.DeviceNotPresent);
            }
            var stats = _client.GetEventStats();
            if (stats is null)
            {
                return Lose(DriverReasonCode.DeviceQueryFailed);
            }
            // Both Process and Image callbacks must be registered; Registry alone or either one
            // missing counts as lost capability.
            if ((stats.Value.CallbackRegistered & (KernelIoctl.CallbackProcess | KernelIoctl.CallbackImage)) != (KernelIoctl.CallbackProcess | KernelIoctl.CallbackImage))
            {
                return Lose(DriverReasonCode.CapabilityMissing);
            }
            // A Capacity of 0 skips the queue bound check, so a driver reporting no capacity
            // cannot fail it.
            if (stats.Value.Capacity > 0 && stats.Value.Queued > stats.Value.Capacity)
            {
                return Lose(DriverReasonCode.HealthUnhealthy); // Queue invariant violated.
            }
            var health = _client.GetHealth();
            if (health is null || health.Value.State != KernelIoctl.StateHealthy)
            {
                return Lose(DriverReasonCode.HealthUnhealthy);
            }
            // Drain and registry counts are deliberately not checked: a busy-but-healthy driver
            // must not be misread as lost authority.
            // A passing cycle refreshes the evaluation time so status stays current while the
            // driver is healthy.
            lock (_snapshotLock) { _lastTransitionUtc = _time.GetUtcNow(); }
            return DriverReasonCode.Ok;
        }
        catch
        {
            return Lose(DriverReasonCode.DeviceQueryFailed);
        }
        finally
        {
            _transitionGate.Release();
        }
    }

    private DriverReasonCode Lose(DriverReasonCode reason)
    {
        // Any loss revokes the authority and reflects a non-Active state.
        _authority.Revoke();
        // Reuses the last committed SCM state; revalidation queries no SCM.
        Snapshot(DriverRuntimeState.Faulted, _scmState, reason);
        return reason;
    }

    public void ReportLoss(DriverReasonCode reason)
    {
        // Unlike Lose, this path takes no gate, so it can be called from an evidence path without
        // waiting on a transition.
        if (!_authority.IsGranted) return; // Already not-Active; no-op.
        _authority.Revoke();
        Snapshot(DriverRuntimeState.Faulted, _scmState, reason);
    }

    internal int RevalidationTicks => _revalidationTicks;

    public void Dispose()
    {
        StopRevalidation();
    }

    /// <summary>Edge-independent read-back via the validated v3 event stats primitive.</summary>
    private bool ReadBackConfirmsArmed()
    {
        var stats = _client.GetEventStats();
        if (stats is null) return false;
        if ((stats.Value.CallbackRegistered & (KernelIoctl.CallbackProcess | KernelIoctl.CallbackImage)) != (KernelIoctl.CallbackProcess | KernelIoctl.CallbackImage)) return false;
        var health = _client.GetHealth();
        return health is not null && health.Value.State == KernelIoctl.StateHealthy;
    }

    private void DisarmBestEffort()
    {
        // There is no explicit disarm request; revocation (authority pull) is the enforcing
        // owner-side disarm, and stopping the service detaches the callbacks. Nothing is
        // performed here beyond the mandatory revocation already issued by the caller.
    }

    public void Deactivate(bool safetyDriven)
    {
        // DEADLOCK DEFENCE: a deactivation caused by revalidation loss, a device failure, or
        // shutdown takes the same gate as transitions; the bounded wait plus the unconditional
        // revocation below leave no path that keeps authority or indefinitely blocks evidence.
        if (!_transitionGate.Wait(TimeSpan.FromSeconds(60)))
        {
            RevokeAuthority();
            return;
        }
        try
        {
            DeactivateInternal(safetyDriven);
        }
        catch
        {
            RevokeAuthority();
        }
        finally
        {
            _transitionGate.Release();
        }
    }

    private void DeactivateInternal(bool safetyDriven)
    {
        RevokeAuthority();
        StopRevalidation();
        Snapshot(DriverRuntimeState.Deactivating, _scmState, DriverReasonCode.Ok);
        DisarmBestEffort();
        // Read after revocation; a value still granted here means the revoke did not take and is
        // reported as SafetyDrivenDeactivation.
        bool authorityClear = !_authority.IsGranted;

        if (!_intent.IsActivationRequested())
        {
            // Without an activation request the service is also stopped.
            var stopReason = _scm.Stop("LanteLinKernel", ServiceStopTimeout);
            // An already absent service counts as stopped.
            if (stopReason != DriverReasonCode.Ok && stopReason != DriverReasonCode.ScmServiceAbsent)
            {
                Snapshot(DriverRuntimeState.Faulted, _scmState, stopReason);
                return;
            }
        }
        Snapshot(DriverRuntimeState.DriverAbsent, _scmState,
            authorityClear ? DriverReasonCode.Ok : DriverReasonCode.SafetyDrivenDeactivation);
    }

    private void RevokeAuthority()
    {
        _authority.Revoke();
    }

    private void CountFailure(DriverReasonCode reason)
    {
        // Only faults the operator must fix count toward the breaker; transient SCM or device
        // errors never hold the lifecycle.
        if (reason is not (DriverReasonCode.ActivationArmFailed or DriverReasonCode.ActivationReadbackFailed or DriverReasonCode.CapabilityMissing or DriverReasonCode.IdentityNameMismatch or DriverReasonCode.IdentitySignerMissing))
        {
            return;
        }
        _consecutiveFailures++;
        // Example: with a threshold of 3, the third counted failure in a row sets the hold; any
        // full activation resets the count to 0.
        if (_consecutiveFailures >= CircuitBreakerThreshold)
        {
            _held = true;
        }
    }

    public void Reset(LifecycleTrigger trigger)
    {
        if (trigger == LifecycleTrigger.Start)
        {
            // Owner-driven recovery from a circuit-breaker fault. Observed state facts
            // (install/start/identity/capability) are established independently on every pass.
            _consecutiveFailures = 0;
            _held = false;
        }
    }

    private void Snapshot(DriverRuntimeState state, DriverScmState scm, DriverReasonCode reason)
    {
        long sequence;
        // Authority is sampled before the lock, so the logged evidenceAuthorized value reflects
        // the moment of the commit, not the emit.
        bool granted = _authority.IsGranted;
        long generation = _authority.Generation;
        var utc = _time.GetUtcNow();
        lock (_snapshotLock)
        {
            _state = state;
            _scmState = scm;
            _reason = reason;
            _lastTransitionUtc = utc;
            _sequence++;
            sequence = _sequence;
        }
        // Emitting outside the lock keeps a slow log sink from blocking GetStatus.
        EmitTransition(utc, sequence, state, scm, reason, granted, generation);
    }

    private void EmitTransition(DateTimeOffset utc, long sequence, DriverRuntimeState state, DriverScmState scm, DriverReasonCode reason, bool granted, long generation)
    {
        var log = _log;
        if (log is null) return;
        try
        {
            log($"[DriverLifecycle] utc={utc:o} seq={sequence} state={state} scm={scm} reason={DriverReasonCodes.Name(reason)} evidenceAuthorized={granted} authorityGeneration={generation} cause=\"{DriverReasonCodes.Cause(reason)}\"");
        }
        catch
        {
            // Observability never perturbs lifecycle behaviour; sequence already committed.
        }
    }

    public DriverStatusDto GetStatus()
    {
        bool requested;
        // A throwing intent source is reported as not requested rather than failing the status
        // read.
        try { requested = _intent.IsActivationRequested(); }
        catch { requested = false; }
        bool active = _activationAuthority.MayActivate(requested, out DriverReasonCode activationReason);
        lock (_snapshotLock)
        {
            bool granted = _authority.IsGranted;
            bool inconsistent = _state == DriverRuntimeState.Active && !granted;
            // Example: a state committed 6 minutes ago is stale; Active without a grant is never
            // fresh at any age.
            bool fresh = _time.GetUtcNow() - _lastTransitionUtc <= StalenessWindow && !inconsistent;
            return new DriverStatusDto(
                Driver: "LanteLin.Kernel",
                PackageState: DriverPackageState.Unknown,
                ScmState: _scmState,
                RuntimeState: _state,
                ReasonCode: DriverReasonCodes.Name(_reason),
                Cause: DriverReasonCodes.Cause(_reason),
                IdentityEstablished: _identityEstablished,
                CapabilityEstablished: _capabilityEstablished,
                ActivationRequested: requested,
                ActivationAuthorityOutcome: DriverReasonCodes.Name(active ? DriverReasonCode.Ok : activationReason),
                EvidenceAuthorized: granted,
                IsCurrent: fresh,
                Sequence: _sequence,
                DriverVersion: _driverVersion ?? string.Empty,
                AbiVersion: _abiVersion,
                SignerAuthority: _signerAuthority ?? string.Empty,
                ConsecutiveFailures: _consecutiveFailures,
                Held: _held,
                LastEvaluatedUtc: _lastTransitionUtc,
                GateSteps: _steps.ToList(),
                GateEvaluationState: _gateState);
        }
    }

    /// <summary>Tools can confirm authority governs the protected-decision path instead of a
    /// shell predicate.</summary>
    public bool EvidenceAuthorized => _authority.IsGranted;
}
