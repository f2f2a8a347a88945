using System.Runtime.InteropServices;
using Microsoft.Win32;
using LanteLin.Contracts;
using LanteLin.Core.SystemSecurity;
using LanteLin.Service.Utilities;

namespace LanteLin.Service.SystemSecurity;

/// <summary>
/// Hardware, OS and at-rest security facts. The WMI probes are slow, so they run once on a worker
/// thread from construction; until they land <see cref="IsWarm"/> is false and Get returns what
/// .NET knows on every OS (cores, memory, OS description) with the rest "Unknown".
/// </summary>
public sealed class WindowsSystemInfoProvider : ISystemInfoProvider
{
    private const string Unknown = "Unknown";
    private readonly Task<SystemInfoDto> _probe;

    public WindowsSystemInfoProvider()
    {
        _probe = Task.Run(Probe);
    }

    public bool IsWarm => _probe.IsCompletedSuccessfully;

    public SystemInfoDto Get() => IsWarm ? _probe.Result : Basic();

    private static SystemInfoDto Basic() => new(
        Unknown, Environment.ProcessorCount, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024),
        Unknown, Unknown, Unknown, RuntimeInformation.OSDescription, Environment.OSVersion.Version.ToString(),
        Unknown, Unknown, Unknown, Array.Empty<string>());

    private static SystemInfoDto Probe()
    {
        var info = Basic();
        if (!OperatingSystem.IsWindows()) return info;

        static string First(string query, string property, string scope = @"root\cimv2") =>
            Wmi.Query(query, scope).Select(r => r[property]?.ToString()?.Trim()).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? Unknown;

        var os = Wmi.Query("SELECT Caption, Version FROM Win32_OperatingSystem").FirstOrDefault();
        var system = Wmi.Query("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem").FirstOrDefault();
        var tpm = Wmi.Query("SELECT SpecVersion FROM Win32_Tpm", @"root\cimv2\Security\MicrosoftTpm").FirstOrDefault();
        var systemDrive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
        var bitLocker = Wmi.Query($"SELECT ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter='{systemDrive}'",
            @"root\cimv2\Security\MicrosoftVolumeEncryption").FirstOrDefault()?["ProtectionStatus"];
        return info with
        {
            Cpu = First("SELECT Name FROM Win32_Processor", "Name"),
            RamTotalMb = system?["TotalPhysicalMemory"] is ulong bytes ? (long)(bytes / (1024 * 1024)) : info.RamTotalMb,
            Manufacturer = system?["Manufacturer"]?.ToString() ?? Unknown,
            Model = system?["Model"]?.ToString() ?? Unknown,
            BiosVersion = First("SELECT SMBIOSBIOSVersion FROM Win32_BIOS", "SMBIOSBIOSVersion"),
            OsCaption = os?["Caption"]?.ToString() ?? info.OsCaption,
            OsVersion = os?["Version"]?.ToString() ?? info.OsVersion,
            SecureBoot = SecureBoot(),
            Tpm = tpm is null ? Unknown : $"Present (spec {tpm["SpecVersion"]})",
            BitLocker = bitLocker is uint status ? (status == 1 ? "On" : "Off") : Unknown,
            InstalledAntivirus = Wmi.Query("SELECT displayName FROM AntiVirusProduct", @"root\SecurityCenter2")
                .Select(r => r["displayName"]?.ToString()).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!).Distinct().ToArray(),
        };
    }

    private static string SecureBoot()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            return key?.GetValue("UEFISecureBootEnabled") is int v ? (v == 1 ? "On" : "Off") : Unknown;
        }
        catch
        {
            return Unknown;
        }
    }
}
