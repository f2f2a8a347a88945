using System;
using System.Collections.Generic;
using LanteLin.Contracts;
using LanteLin.Core.Detection;

namespace LanteLin.Service.Drivers;

/// <summary>
/// Production <see cref="IKernelEvidenceAuthority"/> +
/// <see cref="IKernelEvidenceAuthorityControl"/>. Not granted by
/// default — trusting the driver's events as evidence must be enabled
/// deliberately.
///
/// The generation counter lets callers close the
/// check-then-use TOCTOU: any Grant/Revoke transition increments it, so
/// a read/drain that began under generation G can be rejected at the
/// post-check (<see cref="IsCurrent"/>) if the authority has since
/// revoked or re-granted.
/// </summary>
public sealed class KernelEvidenceAuthority : IKernelEvidenceAuthorityControl, IKernelEvidenceAuthority
{
    private readonly object _lock = new();
    private bool _granted;
    private long _generation;

    public bool IsGranted
    {
        get { lock (_lock) return _granted; }
    }

    public long Generation
    {
        get { lock (_lock) return _generation; }
    }

    public void Grant()
    {
        lock (_lock)
        {
            // Both Grant and Revoke bump the generation even when the state is unchanged, so any
            // transition invalidates reads in flight.
            _generation++;
            _granted = true;
        }
    }

    public void Revoke()
    {
        lock (_lock)
        {
            _generation++;
            _granted = false;
        }
    }

    /// <summary>Atomic check-and-observe: returns current grant state
    /// AND the generation snapshot in one locked window.</summary>
    public bool TryBegin(out long generation)
    {
        lock (_lock)
        {
            generation = _generation;
            return _granted;
        }
    }

    /// <summary>True only if the authority has not revoked/re-granted
    /// since the caller captured <paramref name="generation"/>.</summary>
    public bool IsCurrent(long generation)
    {
        lock (_lock)
        {
            // Grant state is rechecked as well as the generation, so a read is rejected if the
            // authority is not granted now.
            return _granted && _generation == generation;
        }
    }
}

/// <summary>Authority-gated event reader: every read/drain first checks the
/// authority, captures the generation, then re-checks after the wrapped read
/// so a Revoke/re-Grant during the read window rejects the stale result.</summary>
public sealed class AuthorityGatedEventReader : IKernelEventReader
{
    private readonly IKernelEventReader _inner;
    private readonly IKernelEvidenceAuthority _authority;
    private readonly IKernelEvidenceLossReporter? _lossReporter;

    public AuthorityGatedEventReader(
        IKernelEventReader inner,
        IKernelEvidenceAuthority authority,
        IKernelEvidenceLossReporter? lossReporter = null)
    {
        _inner = inner;
        _authority = authority;
        _lossReporter = lossReporter;
    }

    public KernelEventCapability GetCapability()
    {
        if (!_authority.TryBegin(out long generation))
        {
            return KernelEventCapability.Unavailable;
        }

        KernelEventCapability cap = _inner.GetCapability();
        // A missing device is reported as loss only if the grant still holds, so a revoke during
        // the read is not mistaken for driver loss.
        if (!cap.Available && _authority.IsCurrent(generation))
        {
            _lossReporter?.ReportLoss(DriverReasonCode.DeviceNotPresent);
            return KernelEventCapability.Unavailable;
        }
        // Capability read under a superseded generation is discarded, not returned stale.
        return _authority.IsCurrent(generation) ? cap : KernelEventCapability.Unavailable;
    }

    public IReadOnlyList<KernelSecurityEvent> Drain(int maxEvents = 256)
    {
        if (!_authority.TryBegin(out long generation))
        {
            // Returning an empty buffer without touching the inner reader
            // preserves cursor/dropped state for a future authorized drain.
            return Array.Empty<KernelSecurityEvent>();
        }

        // The inner drain consumes events; if the authority changed meanwhile they are discarded,
        // not restored.
        IReadOnlyList<KernelSecurityEvent> drained = _inner.Drain(maxEvents);
        return _authority.IsCurrent(generation) ? drained : Array.Empty<KernelSecurityEvent>();
    }
}

/// <summary>Authority-gated evidence source: kernel events become detection
/// Evidence ONLY while the authority is granted; otherwise the source is
/// reported Unavailable to the detection intelligence and contributes
/// nothing. It adds the same generational post-read check
/// AuthorityGatedEventReader uses.</summary>
public sealed class AuthorityGatedEvidenceSource : IEvidenceSource
{
    private readonly IEvidenceSource _inner;
    private readonly IKernelEvidenceAuthority _authority;
    private readonly IKernelEvidenceLossReporter? _lossReporter;

    public AuthorityGatedEvidenceSource(
        IEvidenceSource inner,
        IKernelEvidenceAuthority authority,
        IKernelEvidenceLossReporter? lossReporter = null)
    {
        _inner = inner;
        _authority = authority;
        _lossReporter = lossReporter;
    }

    public string Name => _inner.Name;

    /// <summary>
    /// Grant is checked first so the inner source is not probed while ungranted.
    /// </summary>
    public bool IsAvailable => _authority.IsGranted && _inner.IsAvailable;

    public IReadOnlyList<EvidenceItem> Collect()
    {
        if (!_authority.TryBegin(out long generation))
        {
            return Array.Empty<EvidenceItem>();
        }

        // Inner availability is probed before collecting so a vanished driver is reported as loss
        // rather than returning quietly empty.
        if (!_inner.IsAvailable && _authority.IsCurrent(generation))
        {
            _lossReporter?.ReportLoss(DriverReasonCode.DeviceNotPresent);
            return Array.Empty<EvidenceItem>();
        }
        IReadOnlyList<EvidenceItem> collected = _inner.Collect();
        return _authority.IsCurrent(generation) ? collected : Array.Empty<EvidenceItem>();
    }
}
