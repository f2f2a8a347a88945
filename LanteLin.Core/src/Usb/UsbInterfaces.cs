using LanteLin.Contracts;

namespace LanteLin.Core.Usb;

/// <summary>Lists the attached USB devices (Windows: SetupAPI/WMI).</summary>
public interface IUsbInventoryProvider
{
    IReadOnlyList<UsbDeviceDto> Get();
}

/// <summary>Append-only USB audit trail.</summary>
public interface IUsbAudit
{
    void Append(UsbAuditRecord record);
    IReadOnlyList<UsbAuditRecord> Read(int max);
}

/// <summary>The USB inventory, policy and audit commands.</summary>
public interface IUsbCommandHandler
{
    Task<GetUsbInventoryResponse> GetInventoryAsync(GetUsbInventoryRequest request, CancellationToken cancellationToken);
    Task<GetUsbPolicyResponse> GetPolicyAsync(GetUsbPolicyRequest request, CancellationToken cancellationToken);
    Task<SetUsbPolicyResponse> SetPolicyAsync(SetUsbPolicyRequest request, CancellationToken cancellationToken);
    Task<GetUsbAuditResponse> GetAuditAsync(GetUsbAuditRequest request, CancellationToken cancellationToken);
}
