/*
 * Answers the platform checks on Windows using the OS version, the OS architecture and two
 * registry keys under HKLM. Every check returns false when it throws, so an unreadable value
 * counts as not supported.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
namespace LanteLin.Service.Drivers
{
    [SupportedOSPlatform("windows")]
    public sealed class WindowsPlatformEnvironment : IPlatformEnvironment
    {
        public bool IsSupportedOs(out string detail)
        {
            try
            {
                // Environment.OSVersion returns the real OS version on .NET 5 and later, so
                // Windows 11 reports major version 10.
                var v = Environment.OSVersion.Version;
                // A 64-bit OS is required, with major version 10 and build 22000 or later. For
                // example, build 19045 on x64 gives false and build 22631 on x64 gives true.
                var supported = v.Major >= 10 && v.Build >= 22000 && RuntimeInformation() == true;
                // The detail string is filled in even when the OS is unsupported.
                detail = $"build={v.Build}, x64={RuntimeInformation()}";
                return supported;
            }
            catch { detail = "unavailable"; return false; }
        }

        /// <summary>
        /// This helper has the same name as the framework type, so the body must spell out the
        /// type's full namespace.
        /// </summary>
        private static bool RuntimeInformation() =>
            System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == Architecture.X64;

        public bool IsSecureBootEnabled()
        {
            try
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
                // A missing key gives a null k, which yields false. The value must be a DWORD,
                // which is read back as an int, and it must equal 1.
                return (k?.GetValue("UEFISecureBootEnabled") is int v) && v == 1;
            }
            catch { return false; }
        }

        public bool IsHvciRunning()
        {
            try
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity");
                // The Enabled value of the HVCI scenario key must be a DWORD equal to 1.
                if (k?.GetValue("Enabled") is not int enabled || enabled != 1) return false;
                using var deviceGuard = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceGuard");
                // After that, the only further check is that the DeviceGuard key can be opened.
                // None of its values are read.
                return deviceGuard is not null;
            }
            catch { return false; }
        }
    }
}
