/*
 * Reads nearby Wi-Fi networks and the current connection through the native WLAN API. Collect
 * opens a client handle and enumerates the wireless interfaces. For each interface it appends the
 * visible networks and, until one is found, the current connection. The handle and every native
 * buffer are released in finally blocks. Native data is copied out as fixed-layout structs, so the
 * struct definitions at the bottom must match the native layouts exactly. Any failure other than
 * cancellation becomes an Unavailable result with a message rather than an exception.
 */
using System.Runtime.InteropServices;
using System.Text;
using LanteLin.Core.Wifi;

namespace LanteLin.Service.Wifi;

public sealed class WindowsWifiScanner : IWifiScanner
{
    /// <summary>
    /// Client version passed to WlanOpenHandle; the negotiated version it returns is discarded.
    /// </summary>
    private const uint ClientVersion = 2;
    /// <summary>
    /// Opcode passed to WlanQueryInterface so the returned buffer holds a
    /// WLAN_CONNECTION_ATTRIBUTES for ReadCurrentConnection.
    /// </summary>
    private const uint OpcodeCurrentConnection = 7;
    /// <summary>
    /// Compared with each interface's isState; any other value means no current connection is
    /// queried.
    /// </summary>
    private const uint InterfaceStateConnected = 1;
    /// <summary>
    /// Bit tested in the dwFlags of each available network entry to set Connected.
    /// </summary>
    private const uint FlagConnected = 0x00000001;

    /// <summary>
    /// Each native call returns zero on success, and the callers here treat any nonzero result as
    /// failure.
    /// </summary>
    [DllImport("wlanapi.dll", SetLastError = false)]
    private static extern int WlanOpenHandle(uint dwClientVersion, IntPtr pReserved,
        out uint pdwNegotiatedVersion, out IntPtr phClientHandle);

    [DllImport("wlanapi.dll", SetLastError = false)]
    private static extern int WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

    [DllImport("wlanapi.dll", SetLastError = false)]
    private static extern void WlanFreeMemory(IntPtr pMemory);

    [DllImport("wlanapi.dll", SetLastError = false)]
    private static extern int WlanEnumInterfaces(IntPtr hClientHandle, IntPtr pReserved,
        out IntPtr ppInterfaceList);

    [DllImport("wlanapi.dll", SetLastError = false)]
    private static extern int WlanGetAvailableNetworkList(IntPtr hClientHandle,
        ref Guid pInterfaceGuid, uint dwFlags, IntPtr pReserved,
        out IntPtr ppAvailableNetworkList);

    [DllImport("wlanapi.dll", SetLastError = false)]
    private static extern int WlanQueryInterface(IntPtr hClientHandle, ref Guid pInterfaceGuid,
        uint OpCode, IntPtr pReserved, out uint pdwDataSize,
        out IntPtr ppData, IntPtr pWlanOpcodeValueType);

    public Task<WifiScanData> ScanAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() => Collect(cancellationToken), cancellationToken);
    }

    private static WifiScanData Collect(CancellationToken ct)
    {
        // Starts at zero so the outer finally skips WlanCloseHandle when no handle was obtained.
        var handle = IntPtr.Zero;
        try
        {
            if (WlanOpenHandle(ClientVersion, IntPtr.Zero, out _, out handle) != 0)
            {
                return Unavailable("Wi-Fi service (WLAN AutoConfig) is not available.");
            }

            // A failed enumeration or a null list means no usable adapter; returning here still
            // closes the handle in the outer finally.
            if (WlanEnumInterfaces(handle, IntPtr.Zero, out var listPtr) != 0 || listPtr == IntPtr.Zero)
            {
                return Unavailable("No wireless interface found.");
            }

            var networks = new List<WifiNetwork>();
            WifiNetwork? current = null;

            try
            {
                // The list starts with a count and an index, both uints, and the entries begin at
                // offset 8. Each entry is located by stride; for example, entry 2 sits at listPtr
                // + 8 + 2 * entrySize.
                var count = Marshal.ReadInt32(listPtr);
                var itemsStart = listPtr + 8; // header is dwNumberOfItems + dwIndex (two uints)
                var entrySize = Marshal.SizeOf<WLAN_INTERFACE_INFO>();

                for (var i = 0; i < count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var info = Marshal.PtrToStructure<WLAN_INTERFACE_INFO>(itemsStart + i * entrySize);
                    var guid = info.InterfaceGuid;

                    // Networks from every interface are concatenated, so a network seen by two
                    // adapters appears twice.
                    networks.AddRange(ReadAvailableNetworks(handle, guid, ct));

                    // Only the first interface that yields a connection supplies current; later
                    // connected adapters are ignored.
                    if (current == null)
                    {
                        current = ReadCurrentConnection(handle, guid, info.isState);
                    }
                }
            }
            finally
            {
                // Runs even when cancellation or a marshalling error escapes the loop, so the list
                // is always released.
                WlanFreeMemory(listPtr);
            }

            return new WifiScanData(WifiProviderStatus.Available, networks, current);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Marshalling or P/Invoke failures, such as a missing wlanapi.dll, are reported as
            // unavailable rather than thrown.
            return Unavailable("Wi-Fi scanning is unavailable on this machine.");
        }
        finally
        {
            if (handle != IntPtr.Zero)
            {
                WlanCloseHandle(handle, IntPtr.Zero);
            }
        }
    }

    private static IReadOnlyList<WifiNetwork> ReadAvailableNetworks(IntPtr handle, Guid guid, CancellationToken ct)
    {
        var results = new List<WifiNetwork>();

        // Flags 0 requests the default list. A failure on one interface yields an empty list, so
        // the other interfaces still contribute and the scan stays Available.
        if (WlanGetAvailableNetworkList(handle, ref guid, 0, IntPtr.Zero, out var listPtr) != 0 || listPtr == IntPtr.Zero)
        {
            return results;
        }

        try
        {
            var count = Marshal.ReadInt32(listPtr);
            // Same header layout as the interface list: a count, an index, then entries from
            // offset 8.
            var itemsStart = listPtr + 8; // header is dwNumberOfItems + dwIndex (two uints)
            var entrySize = Marshal.SizeOf<WLAN_AVAILABLE_NETWORK>();

            for (var i = 0; i < count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var net = Marshal.PtrToStructure<WLAN_AVAILABLE_NETWORK>(itemsStart + i * entrySize);

                var (ssid, hidden) = DecodeSsid(net.dot11Ssid);
                var security = MapSecurity(net.dot11DefaultAuthAlgorithm, net.dot11DefaultCipherAlgorithm,
                    net.bSecurityEnabled != 0);

                // Entries in the available-network list carry no access-point address, so Bssid is
                // left null here; only the current connection fills it.
                results.Add(new WifiNetwork(
                    Ssid: ssid,
                    Bssid: null,
                    Security: security,
                    SignalQuality: (int)net.wlanSignalQuality,
                    Connected: (net.dwFlags & FlagConnected) != 0,
                    Hidden: hidden));
            }
        }
        finally
        {
            WlanFreeMemory(listPtr);
        }

        return results;
    }

    private static WifiNetwork? ReadCurrentConnection(IntPtr handle, Guid guid, uint interfaceState)
    {
        if (interfaceState != InterfaceStateConnected)
        {
            return null;
        }

        // The reported data size is ignored because the buffer is read as a single
        // WLAN_CONNECTION_ATTRIBUTES.
        var queryResult = WlanQueryInterface(handle, ref guid, OpcodeCurrentConnection,
            IntPtr.Zero, out _, out var dataPtr, IntPtr.Zero);

        if (queryResult != 0 || dataPtr == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var attrs = Marshal.PtrToStructure<WLAN_CONNECTION_ATTRIBUTES>(dataPtr);
            var (ssid, hidden) = DecodeSsid(attrs.wlanAssociationAttributes.dot11Ssid);
            var security = MapSecurity(attrs.wlanSecurityAttributes.dot11AuthAlgorithm,
                attrs.wlanSecurityAttributes.dot11CipherAlgorithm,
                attrs.wlanSecurityAttributes.bSecurityEnabled != 0);
            var bssid = FormatBssid(attrs.wlanAssociationAttributes.dot11Bssid);

            return new WifiNetwork(
                Ssid: ssid,
                Bssid: bssid,
                Security: security,
                SignalQuality: (int)attrs.wlanAssociationAttributes.wlanSignalQuality,
                Connected: true,
                Hidden: hidden);
        }
        finally
        {
            WlanFreeMemory(dataPtr);
        }
    }

    private static (string Ssid, bool Hidden) DecodeSsid(DOT11_SSID ssid)
    {
        // The length is capped at the 32-byte buffer so the read stays inside it; a reported
        // length of 40 reads 32 bytes.
        var length = (int)Math.Min(ssid.uSSIDLength, 32u);
        if (length == 0 || ssid.ucSSID is null)
        {
            return ("(hidden network)", true);
        }

        // SSID bytes are decoded as UTF-8 and trailing NULs are trimmed. An SSID made only of NULs
        // is treated as hidden, just like a zero length.
        var text = Encoding.UTF8.GetString(ssid.ucSSID, 0, length).TrimEnd('\0');
        return string.IsNullOrEmpty(text) ? ("(hidden network)", true) : (text, false);
    }

    private static string? FormatBssid(byte[]? mac)
    {
        if (mac is null || mac.Length < 6)
        {
            return null;
        }

        // Formats the first six bytes as uppercase hex pairs joined by colons; for example, 0x00
        // 0x1A 0x2B 0x3C 0x4D 0x5E gives "00:1A:2B:3C:4D:5E".
        return string.Join(':', mac.Take(6).Select(b => b.ToString("X2")));
    }

    private static WifiSecurityType MapSecurity(uint auth, uint cipher, bool securityEnabled)
    {
        // The order of checks matters. Open is decided first; the WEP test comes next and
        // overrides the auth value, so auth 7 with cipher 1 gives Wep rather than Wpa2Personal.
        if (!securityEnabled || (auth == 1 && cipher == 0))
        {
            return WifiSecurityType.Open;
        }

        var isWep = auth == 2 || cipher is 1 or 5 or 255;
        if (isWep)
        {
            return WifiSecurityType.Wep;
        }

        // Any auth value not listed falls to Unknown, including auth 1 with a cipher other than 0,
        // 1, 5 or 255.
        return auth switch
        {
            9 => WifiSecurityType.Wpa3Personal,
            8 or 11 => WifiSecurityType.WpaEnterprise,
            7 => WifiSecurityType.Wpa2Personal,
            6 => WifiSecurityType.WpaEnterprise,
            4 or 5 => WifiSecurityType.WpaPersonal,
            3 => WifiSecurityType.WpaEnterprise,
            _ => WifiSecurityType.Unknown
        };
    }

    private static WifiScanData Unavailable(string message)
    {
        // Pairs the Unavailable status with an empty network list, no current network and the
        // given message.
        return new WifiScanData(WifiProviderStatus.Unavailable, Array.Empty<WifiNetwork>(), null, message);
    }

    /// <summary>
    /// A fixed 32-byte SSID buffer preceded by its used length; ByValArray makes the marshaller
    /// copy the whole buffer inline.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DOT11_SSID
    {
        public uint uSSIDLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[]? ucSSID;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WLAN_ASSOCIATION_ATTRIBUTES
    {
        public DOT11_SSID dot11Ssid;
        public uint dot11BssType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[]? dot11Bssid;
        public uint dot11PhyType;
        public uint uDot11PhyIndex;
        public uint wlanSignalQuality;
        public uint ulRxRate;
        public uint ulTxRate;
    }

    /// <summary>
    /// CharSet.Unicode makes the 256-character profile name take 512 bytes inline, which shifts
    /// every later field. The struct's marshalled size is also the stride between list entries, so
    /// a wrong field misreads every entry after the first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WLAN_AVAILABLE_NETWORK
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string? strProfileName;
        public DOT11_SSID dot11Ssid;
        public uint dot11BssType;
        public uint uNumberOfBssids;
        public uint bNetworkConnectable;
        public uint wlanNotConnectableReason;
        public uint uNumberOfPhyTypes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public uint[]? dot11PhyTypes;
        public uint bMorePhyTypes;
        public uint wlanSignalQuality;
        public uint bSecurityEnabled;
        public uint dot11DefaultAuthAlgorithm;
        public uint dot11DefaultCipherAlgorithm;
        public uint dwFlags;
        public uint dwReserved;
    }

    /// <summary>
    /// Read directly from the WlanQueryInterface buffer; the nested association and security
    /// structs are laid out inline in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WLAN_CONNECTION_ATTRIBUTES
    {
        public uint isState;
        public uint wlanConnectionMode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string? strProfileName;
        public WLAN_ASSOCIATION_ATTRIBUTES wlanAssociationAttributes;
        public WLAN_SECURITY_ATTRIBUTES wlanSecurityAttributes;
    }

    /// <summary>
    /// Its marshalled size is the stride between interface entries in Collect. The GUID comes
    /// first, then a 256-character Unicode description, then the state compared with
    /// InterfaceStateConnected.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WLAN_INTERFACE_INFO
    {
        public Guid InterfaceGuid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strInterfaceDescription;
        public uint isState;
    }

    /// <summary>
    /// Supplies the auth and cipher values that MapSecurity uses for the current connection.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WLAN_SECURITY_ATTRIBUTES
    {
        public uint bSecurityEnabled;
        public uint bOneXEnabled;
        public uint dot11AuthAlgorithm;
        public uint dot11CipherAlgorithm;
    }
}
