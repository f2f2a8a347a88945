using System.Runtime.InteropServices;
using LanteLin.Core.Wifi;

namespace LanteLin.Service.Wifi;

/// <summary>
/// An active rescan: WlanScan is asked of every wireless interface, then, after the few seconds
/// the driver takes to finish, the passive scanner reads the refreshed list. Where the WLAN API is
/// missing the scan request is skipped and the passive scanner gives its own unavailable answer.
/// </summary>
public sealed class WindowsWifiActiveScanner : IWifiScanner
{
    private const uint ClientVersion = 2;
    private const int InterfaceInfoSize = 16 + 512 + 4; // GUID, WCHAR[256] description, state
    private static readonly TimeSpan ScanSettle = TimeSpan.FromSeconds(4);

    private readonly IWifiScanner _scanner;

    public WindowsWifiActiveScanner(IWifiScanner scanner)
    {
        _scanner = scanner ?? throw new ArgumentNullException(nameof(scanner));
    }

    public async Task<WifiScanData> ScanAsync(CancellationToken cancellationToken)
    {
        if (OperatingSystem.IsWindows() && await Task.Run(RequestScan, cancellationToken).ConfigureAwait(false))
            await Task.Delay(ScanSettle, cancellationToken).ConfigureAwait(false);
        return await _scanner.ScanAsync(cancellationToken).ConfigureAwait(false);
    }

    private static bool RequestScan()
    {
        var handle = IntPtr.Zero;
        try
        {
            if (WlanOpenHandle(ClientVersion, IntPtr.Zero, out _, out handle) != 0) return false;
            if (WlanEnumInterfaces(handle, IntPtr.Zero, out var list) != 0 || list == IntPtr.Zero) return false;
            bool requested = false;
            try
            {
                int count = Marshal.ReadInt32(list);
                for (int i = 0; i < count; i++)
                {
                    var guid = Marshal.PtrToStructure<Guid>(list + 8 + i * InterfaceInfoSize);
                    requested |= WlanScan(handle, ref guid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) == 0;
                }
            }
            finally
            {
                WlanFreeMemory(list);
            }

            return requested;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (handle != IntPtr.Zero) WlanCloseHandle(handle, IntPtr.Zero);
        }
    }

    [DllImport("wlanapi.dll")]
    private static extern int WlanOpenHandle(uint dwClientVersion, IntPtr pReserved, out uint pdwNegotiatedVersion, out IntPtr phClientHandle);

    [DllImport("wlanapi.dll")]
    private static extern int WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

    [DllImport("wlanapi.dll")]
    private static extern void WlanFreeMemory(IntPtr pMemory);

    [DllImport("wlanapi.dll")]
    private static extern int WlanEnumInterfaces(IntPtr hClientHandle, IntPtr pReserved, out IntPtr ppInterfaceList);

    [DllImport("wlanapi.dll")]
    private static extern int WlanScan(IntPtr hClientHandle, ref Guid pInterfaceGuid, IntPtr pDot11Ssid, IntPtr pIeData, IntPtr pReserved);
}
