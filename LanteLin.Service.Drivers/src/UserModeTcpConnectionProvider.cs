/*
 * Takes a snapshot of established TCP connections for both IPv4 and IPv6 by reading the owner-PID
 * TCP tables that GetExtendedTcpTable returns. Collect resets the per-call process-name cache and
 * fills one list, first from IPv4 and then from IPv6 while room remains. CollectFamily walks the
 * raw rows by fixed offsets, filters them, derives the fields and resolves the process name
 * through the shared cache.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using LanteLin.Contracts;

namespace LanteLin.Service.Drivers;

/// <summary>
/// Read-only inventory of established TCP connections (Win32 IP Helper).
/// </summary>
public sealed class UserModeTcpConnectionProvider
{
    private const int AF_INET = 2;
    private const int AF_INET6 = 23;
    private const int TCP_TABLE_OWNER_PID_ALL = 5;
    private const int MIB_TCP_STATE_ESTAB = 5; // MIB_TCP_STATE_ESTAB

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        nint pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, int tblClass, int reserved);

    /// <summary>
    /// max is clamped to at least 1. An exception in one family is swallowed, so rows already added
    /// are still returned.
    /// </summary>
    public IReadOnlyList<NetworkConnectionInfo> Collect(int max = 256)
    {
        var list = new List<NetworkConnectionInfo>();
        if (max < 1) max = 1;
        _nameCache.Clear();
        try { CollectFamily(AF_INET, list, max); } catch { }
        try
        {
            if (list.Count < max) CollectFamily(AF_INET6, list, max);
        }
        catch { }
        return list;
    }

    private void CollectFamily(int family, List<NetworkConnectionInfo> outList, int max)
    {
        // A call with a zero buffer only reports the required size. The table can change before
        // the second call, and any nonzero result there yields no rows.
        int size = 0;
        // First call discovers the required size.
        GetExtendedTcpTable(0, ref size, false, family, TCP_TABLE_OWNER_PID_ALL, 0);
        if (size <= 0) return;

        nint buf = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedTcpTable(buf, ref size, false, family, TCP_TABLE_OWNER_PID_ALL, 0) != 0)
                return;

            int count = Marshal.ReadInt32(buf);
            // The table starts with a 4-byte row count. Each IPv6 row holds two 16-byte addresses,
            // each followed by a scope id, plus the ports, state and pid.
            int rowSize = family == AF_INET ? 24 : 56; // MIB_TCPROW_OWNER_PID / v6
            nint row = buf + 4;
            for (int i = 0; i < count && outList.Count < max; i++)
            {
                nint cur = row + i * rowSize;
                int stateOffset = 0;
                string localAddr, remoteAddr;
                int localPort, remotePort;
                uint pid;
                string ipVer;
                if (family == AF_INET)
                {
                    stateOffset = Marshal.ReadInt32(cur, 0);
                    localAddr = ReadV4(cur, 4); localPort = ReadPort(cur, 8);
                    remoteAddr = ReadV4(cur, 12); remotePort = ReadPort(cur, 16);
                    pid = (uint)Marshal.ReadInt32(cur, 20);
                    ipVer = "IPv4";
                }
                else
                {
                    localAddr = ReadV6(cur, 0); localPort = ReadPort(cur, 20);
                    remoteAddr = ReadV6(cur, 24); remotePort = ReadPort(cur, 44);
                    stateOffset = Marshal.ReadInt32(cur, 48);
                    pid = (uint)Marshal.ReadInt32(cur, 52);
                    ipVer = "IPv6";
                }

                // Rows with remote port 0 or an unspecified remote address are dropped, which also
                // drops unparsable IPv6 addresses because ReadV6 maps them to "::". Only state 5,
                // established, is kept.
                if (remotePort == 0 || IsUnspecified(remoteAddr)) continue;
                if (stateOffset != MIB_TCP_STATE_ESTAB) continue;

                // Direction is decided only by comparing port numbers: local 51000 against remote
                // 443 gives "Outbound".
                var dir = localPort >= remotePort ? "Outbound" : "Inbound";
                ulong seq = StableSequence(localAddr, localPort, remoteAddr, remotePort, pid);
                outList.Add(new NetworkConnectionInfo(seq, pid, dir, "TCP", ipVer,
                    localAddr, localPort, remoteAddr, remotePort, DateTimeOffset.UtcNow, ResolveName(pid)));
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    private static string ReadV4(nint row, int offset)
    {
        var bytes = new byte[4];
        Marshal.Copy(row + offset, bytes, 0, 4);
        return new IPAddress(bytes).ToString();
    }

    private static string ReadV6(nint row, int offset)
    {
        var bytes = new byte[16];
        Marshal.Copy(row + offset, bytes, 0, 16);
        try { return new IPAddress(bytes).ToString(); } catch { return "::"; }
    }

    private static int ReadPort(nint row, int offset)
    {
        var b = new byte[2];
        Marshal.Copy(row + offset, b, 0, 2);
        // The port occupies the first two bytes of its field in network order. The bytes 0x01 and
        // 0xBB give 443.
        return (b[0] << 8) | b[1]; // native stores in network byte order as bytes
    }

    private static bool IsUnspecified(string addr) =>
        string.IsNullOrEmpty(addr) || addr == "0.0.0.0" || addr == "::" || addr.StartsWith("0.0.0.0");

    /// <summary>
    /// This is an FNV-1a style hash over the characters of each field in order, so the same
    /// endpoints and pid give the same value on every collection.
    /// </summary>
    private static ulong StableSequence(string la, int lp, string ra, int rp, uint pid)
    {
        const ulong fnvOffset = 1469598103934665603UL;
        const ulong fnvPrime = 1099511628211UL;
        ulong h = fnvOffset;
        void Mix(string s)
        {
            foreach (var c in s) { h = (h ^ c); h *= fnvPrime; }
        }
        Mix(la);
        Mix(lp.ToString());
        Mix(ra);
        Mix(rp.ToString());
        Mix(pid.ToString());
        return h;
    }

    private readonly Dictionary<uint, string> _nameCache = new();

    /// <summary>
    /// Pid 0 maps to an empty name. A failed lookup is cached as empty too, so it is not retried
    /// until Collect clears the cache.
    /// </summary>
    private string ResolveName(uint pid)
    {
        if (pid == 0) return "";
        if (_nameCache.TryGetValue(pid, out var cached)) return cached;
        string name;
        try
        {
            using var proc = Process.GetProcessById((int)pid);
            name = proc.ProcessName;
        }
        catch { name = ""; }
        _nameCache[pid] = name;
        return name;
    }
}
