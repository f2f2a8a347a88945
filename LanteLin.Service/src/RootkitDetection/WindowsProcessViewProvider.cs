using System.Runtime.InteropServices;
using LanteLin.Contracts;
using LanteLin.Core.Detection;

namespace LanteLin.Service.RootkitDetection;

/// <summary>
/// Two user-mode views of the running processes for the cross-view rules: psapi EnumProcesses
/// ("ProcessView.EnumProcesses") and a Toolhelp snapshot ("ProcessView.Toolhelp"), subjects
/// <c>pid:{n}</c>. The Toolhelp snapshot is taken before and after EnumProcesses and merged, so a
/// process that starts or exits in between is not mistaken for a hidden one. Windows only.
/// </summary>
public sealed class WindowsProcessViewProvider : IEvidenceSource
{
    public string Name => "ProcessView";

    public bool IsAvailable => OperatingSystem.IsWindows();

    public IReadOnlyList<EvidenceItem> Collect()
    {
        if (!IsAvailable) return Array.Empty<EvidenceItem>();
        try
        {
            var toolhelp = Toolhelp();
            var enumerated = EnumProcessIds();
            toolhelp.UnionWith(Toolhelp());
            var ts = DateTimeOffset.UtcNow;
            return enumerated.Select(pid => Item("ProcessView.EnumProcesses", pid, ts))
                .Concat(toolhelp.Select(pid => Item("ProcessView.Toolhelp", pid, ts)))
                .ToArray();
        }
        catch
        {
            return Array.Empty<EvidenceItem>();
        }
    }

    private static EvidenceItem Item(string kind, uint pid, DateTimeOffset ts) =>
        new("ProcessView:" + kind + ":pid:" + pid, "ProcessView", kind, "pid:" + pid, ts, DetectionConfidence.Low,
            new Dictionary<string, string>());

    private static HashSet<uint> EnumProcessIds()
    {
        var pids = new uint[4096];
        while (true)
        {
            if (!EnumProcesses(pids, (uint)(pids.Length * sizeof(uint)), out var needed)) return new HashSet<uint>();
            int count = (int)(needed / sizeof(uint));
            if (count < pids.Length) return pids.Take(count).ToHashSet();
            pids = new uint[pids.Length * 2];
        }
    }

    private static HashSet<uint> Toolhelp()
    {
        var pids = new HashSet<uint>();
        var snapshot = CreateToolhelp32Snapshot(0x2 /* TH32CS_SNAPPROCESS */, 0);
        if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1)) return pids;
        try
        {
            var entry = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32>() };
            for (bool ok = Process32First(snapshot, ref entry); ok; ok = Process32Next(snapshot, ref entry))
                pids.Add(entry.th32ProcessID);
        }
        finally
        {
            CloseHandle(snapshot);
        }

        return pids;
    }

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EnumProcesses([Out] uint[] processIds, uint size, out uint needed);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "Process32FirstW")]
    private static extern bool Process32First(IntPtr snapshot, ref PROCESSENTRY32 entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "Process32NextW")]
    private static extern bool Process32Next(IntPtr snapshot, ref PROCESSENTRY32 entry);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }
}
