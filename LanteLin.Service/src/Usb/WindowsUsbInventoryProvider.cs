using LanteLin.Contracts;
using LanteLin.Core.Usb;
using LanteLin.Service.Utilities;

namespace LanteLin.Service.Usb;

/// <summary>The USB devices Plug and Play knows (WMI Win32_PnPEntity); empty off Windows.</summary>
public sealed class WindowsUsbInventoryProvider : IUsbInventoryProvider
{
    public IReadOnlyList<UsbDeviceDto> Get() =>
        Wmi.Query("SELECT PNPDeviceID, Name, Status FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB%'")
            .Select(r => new UsbDeviceDto(
                r["PNPDeviceID"]?.ToString() ?? string.Empty,
                r["Name"]?.ToString() ?? "USB device",
                string.Equals(r["Status"]?.ToString(), "OK", StringComparison.OrdinalIgnoreCase)))
            .Where(d => d.InstanceId.Length > 0)
            .ToArray();
}
