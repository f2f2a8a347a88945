using LanteLin.Contracts;

namespace LanteLin.Core.Usb;

/// <summary>
/// USB inventory / policy / audit: inventory reads live device state; policy is a
/// durable local record. A policy change records an audit entry.
/// </summary>
public sealed class UsbCommandHandler : IUsbCommandHandler
{
    /// <summary>
    /// This is the upper bound on audit entries returned per request.
    /// </summary>
    public const int MaxAudit = 500;

    private readonly IUsbInventoryProvider _inventory;
    private readonly UsbPolicyStore _policy;
    private readonly IUsbAudit _audit;
    private readonly Func<DateTimeOffset> _nowUtc;

    public UsbCommandHandler(IUsbInventoryProvider inventory, UsbPolicyStore policy, IUsbAudit audit,
        Func<DateTimeOffset>? nowUtc = null)
    {
        _inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        // Defaults to the system UTC clock. Audit timestamps come only from this function.
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    public Task<GetUsbInventoryResponse> GetInventoryAsync(GetUsbInventoryRequest request, CancellationToken cancellationToken) =>
        Task.FromResult(new GetUsbInventoryResponse(_inventory.Get()));

    public Task<GetUsbPolicyResponse> GetPolicyAsync(GetUsbPolicyRequest request, CancellationToken cancellationToken) =>
        Task.FromResult(new GetUsbPolicyResponse(_policy.Get()));

    public Task<SetUsbPolicyResponse> SetPolicyAsync(SetUsbPolicyRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The stored value is the normalized one, and it is what gets audited and returned.
        // A failed write throws from Set, so nothing is audited or reported as stored.
        var stored = _policy.Set(request.Policy);
        _audit.Append(new UsbAuditRecord(_nowUtc(), "PolicyChanged", $"Mode={stored.Mode}, ScanOnInsert={stored.ScanOnInsert}"));
        return Task.FromResult(new SetUsbPolicyResponse(true, stored));
    }

    public Task<GetUsbAuditResponse> GetAuditAsync(GetUsbAuditRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A request for 0 or a negative count returns 1 entry, and a request for 1000 returns 500.
        int max = Math.Clamp(request.Max, 1, MaxAudit);
        var items = _audit.Read(max).Select(r => new UsbAuditItemDto(r.TimestampUtc, r.Action, r.Detail)).ToArray();
        return Task.FromResult(new GetUsbAuditResponse(items));
    }
}
