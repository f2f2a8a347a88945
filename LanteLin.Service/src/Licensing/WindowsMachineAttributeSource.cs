using System.Management;
using Microsoft.Win32;
using LanteLin.Core.Licensing;

namespace LanteLin.Service.Licensing;

/// <summary>
/// Durable machine attributes: the Windows MachineGuid and the firmware serials WMI reports
/// (BIOS, baseboard, system UUID). Off Windows, the systemd machine id. Labelled "name=value" so
/// two attributes never collide; unreadable ones are left out.
/// </summary>
public sealed class WindowsMachineAttributeSource : IMachineAttributeSource
{
    public IEnumerable<string>? GetDurableAttributes()
    {
        var attributes = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                Add(attributes, "machineguid", key?.GetValue("MachineGuid") as string);
            }
            catch
            {
            }

            AddWmi(attributes, "bios", "SELECT SerialNumber FROM Win32_BIOS", "SerialNumber");
            AddWmi(attributes, "baseboard", "SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
            AddWmi(attributes, "uuid", "SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
        }
        else
        {
            try
            {
                if (File.Exists("/etc/machine-id")) Add(attributes, "machineid", File.ReadAllText("/etc/machine-id"));
            }
            catch
            {
            }
        }

        return attributes;
    }

    private static void AddWmi(List<string> sink, string name, string query, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            foreach (var item in searcher.Get())
            {
                using (item) Add(sink, name, item[property]?.ToString());
            }
        }
        catch
        {
            // WMI unavailable or access denied: the attribute is left out.
        }
    }

    private static void Add(List<string> sink, string name, string? value)
    {
        // Firmware placeholders are not durable identities.
        if (string.IsNullOrWhiteSpace(value)) return;
        var v = value.Trim();
        if (v.Equals("To be filled by O.E.M.", StringComparison.OrdinalIgnoreCase) || v.Equals("Default string", StringComparison.OrdinalIgnoreCase)
            || v.Trim('0', '-', 'F', 'f').Length == 0) return;
        sink.Add(name + "=" + v);
    }
}
