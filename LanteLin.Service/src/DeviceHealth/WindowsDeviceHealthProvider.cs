using LanteLin.Contracts;
using LanteLin.Core.DeviceHealth;
using LanteLin.Service.Utilities;

namespace LanteLin.Service.DeviceHealth;

/// <summary>
/// Disk, battery and load facts. Windows: WMI (Win32_DiskDrive status incl. SMART "Pred Fail",
/// Win32_Battery and the battery capacity classes, processor load, physical memory). Elsewhere the
/// fixed drives and memory load .NET reports; unknown numbers are -1.
/// </summary>
public sealed class WindowsDeviceHealthProvider : IDeviceHealthProvider
{
    public (IReadOnlyList<DiskHealthDto> Disks, BatteryHealthDto Battery, PerformanceHealthDto Perf) Gather() =>
        (Disks(), Battery(), Performance());

    private static IReadOnlyList<DiskHealthDto> Disks()
    {
        if (!OperatingSystem.IsWindows())
        {
            return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                .Select(d => new DiskHealthDto(d.Name, "OK", false, d.TotalSize / 1_000_000_000)).ToArray();
        }

        return Wmi.Query("SELECT Model, Status, Size FROM Win32_DiskDrive").Select(r =>
        {
            var status = r["Status"]?.ToString() ?? "Unknown";
            long size = r["Size"] is ulong bytes ? (long)(bytes / 1_000_000_000) : 0;
            return new DiskHealthDto(r["Model"]?.ToString() ?? "Disk", status, status.Equals("Pred Fail", StringComparison.OrdinalIgnoreCase), size);
        }).ToArray();
    }

    private static BatteryHealthDto Battery()
    {
        var battery = Wmi.Query("SELECT EstimatedChargeRemaining, Status FROM Win32_Battery").FirstOrDefault();
        if (battery is null) return new BatteryHealthDto(false, -1, -1, "No battery");
        int charge = battery["EstimatedChargeRemaining"] is ushort c ? c : -1;
        var full = Wmi.Query("SELECT FullChargedCapacity FROM BatteryFullChargedCapacity", @"root\wmi").FirstOrDefault()?["FullChargedCapacity"] as uint?;
        var design = Wmi.Query("SELECT DesignedCapacity FROM BatteryStaticData", @"root\wmi").FirstOrDefault()?["DesignedCapacity"] as uint?;
        int wear = full is > 0 && design is > 0 ? Math.Clamp(100 - (int)(full.Value * 100 / design.Value), 0, 100) : -1;
        return new BatteryHealthDto(true, charge, wear, battery["Status"]?.ToString() ?? "Unknown");
    }

    private static PerformanceHealthDto Performance()
    {
        int cpu = -1, ram = -1;
        if (OperatingSystem.IsWindows())
        {
            var loads = Wmi.Query("SELECT LoadPercentage FROM Win32_Processor").Select(r => r["LoadPercentage"] as ushort?).Where(l => l is not null).ToArray();
            if (loads.Length > 0) cpu = (int)loads.Average(l => l!.Value);
            var os = Wmi.Query("SELECT FreePhysicalMemory, TotalVisibleMemorySize FROM Win32_OperatingSystem").FirstOrDefault();
            if (os?["TotalVisibleMemorySize"] is ulong total && total > 0 && os["FreePhysicalMemory"] is ulong free)
                ram = (int)(100 - free * 100 / total);
        }
        else
        {
            var gc = GC.GetGCMemoryInfo();
            if (gc.TotalAvailableMemoryBytes > 0 && gc.MemoryLoadBytes > 0)
                ram = (int)(gc.MemoryLoadBytes * 100 / gc.TotalAvailableMemoryBytes);
        }

        int driveFree = -1;
        try
        {
            var root = OperatingSystem.IsWindows() ? Path.GetPathRoot(Environment.SystemDirectory) : "/";
            var drive = new DriveInfo(string.IsNullOrEmpty(root) ? "/" : root);
            if (drive.IsReady && drive.TotalSize > 0) driveFree = (int)(drive.AvailableFreeSpace * 100 / drive.TotalSize);
        }
        catch
        {
        }

        return new PerformanceHealthDto(cpu, ram, driveFree);
    }
}
