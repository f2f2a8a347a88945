/*
 * Runs nine local security baseline checks and reports each as a BaselineCheckDto with a result of
 * Pass, Warning, Fail or Unknown. Most checks read HKLM registry values, the Guest check queries
 * WMI, and the password check calls NetUserModalsGet. Each check catches its own exceptions and
 * turns them into Unknown, so one unreadable setting does not stop the others from being reported.
 * Every result passes through Check, which blanks the recommendation when a check passes.
 */
using Microsoft.Win32;
using LanteLin.Contracts;
using LanteLin.Core.Baseline;

namespace LanteLin.Service.Baseline;

// Reads the local machine's security posture from the registry, WMI and the local account policy.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsBaselineCheckProvider : IBaselineCheckProvider
{
    /// <summary>
    /// Builds a new array on every call, in a fixed order. The checks share no state, so the order
    /// only affects how the results are listed.
    /// </summary>
    public IReadOnlyList<BaselineCheckDto> GetChecks() => new[]
    {
        Firewall(), Uac(), SmartScreen(), InactivityTimeout(), GuestAccount(),
        AutoRun(), Smb1(), RemoteDesktop(), PasswordPolicy(),
    };

    /// <summary>
    /// Every result is built here. The recommendation becomes an empty string whenever the result
    /// is exactly "Pass", so callers can supply a recommendation unconditionally.
    /// </summary>
    private static BaselineCheckDto Check(string id, string cat, string title, string result, string detail, string rec)
        => new(id, cat, title, result, detail, result == "Pass" ? "" : rec);

    private static BaselineCheckDto Firewall()
    {
        try
        {
            // Only profiles whose EnableFirewall value exists as an integer are counted. A missing
            // key or a non-integer value leaves total unchanged; it is not counted as off.
            var on = 0; var total = 0;
            foreach (var profile in new[] { "DomainProfile", "StandardProfile", "PublicProfile" })
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + profile);
                if (k?.GetValue("EnableFirewall") is int v) { total++; if (v == 1) on++; }
            }
            if (total == 0) return Check("firewall", "Network", "Windows Firewall enabled", "Unknown", "Firewall state unreadable.", "Enable Windows Firewall on all profiles.");
            // Pass if every readable profile is on, Fail if none is, and Warning for a mix. For
            // example, on=2 and total=3 yields Warning with the detail "Firewall on for 2/3
            // profile(s).".
            var r = on == total ? "Pass" : on == 0 ? "Fail" : "Warning";
            return Check("firewall", "Network", "Windows Firewall enabled", r, $"Firewall on for {on}/{total} profile(s).", "Enable Windows Firewall on all profiles.");
        }
        catch { return Check("firewall", "Network", "Windows Firewall enabled", "Unknown", "Firewall state unreadable.", "Enable Windows Firewall on all profiles."); }
    }

    /// <summary>
    /// Delegates to Dword: an EnableLUA value of 1 passes, any other integer fails, and a missing
    /// value yields Unknown.
    /// </summary>
    private static BaselineCheckDto Uac() => Dword(
        "uac", "Privilege", "User Account Control (UAC) enabled",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA",
        v => v == 1 ? "Pass" : "Fail", "UAC is enabled.", "UAC is disabled.", "Enable UAC (EnableLUA=1).");

    private static BaselineCheckDto SmartScreen()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer");
            var val = k?.GetValue("SmartScreenEnabled") as string;
            // A missing key, a missing value, a non-string value or a blank string all end here as
            // Unknown, because the as-cast gives null for anything that is not a string.
            if (string.IsNullOrWhiteSpace(val)) return Check("smartscreen", "Web", "SmartScreen enabled", "Unknown", "SmartScreen state not set/readable.", "Enable SmartScreen for apps and files.");
            // Only the text "Off", in any letter case, fails. Any other non-blank value is treated
            // as Pass and echoed in the detail.
            var r = string.Equals(val, "Off", StringComparison.OrdinalIgnoreCase) ? "Fail" : "Pass";
            return Check("smartscreen", "Web", "SmartScreen enabled", r, "SmartScreen: " + val + ".", "Enable SmartScreen for apps and files.");
        }
        catch { return Check("smartscreen", "Web", "SmartScreen enabled", "Unknown", "SmartScreen state unreadable.", "Enable SmartScreen for apps and files."); }
    }

    private static BaselineCheckDto InactivityTimeout()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
            // Any positive integer passes, with no upper bound. Zero, a negative value, a
            // non-integer or an absent value falls through to Warning.
            if (k?.GetValue("InactivityTimeoutSecs") is int t && t > 0)
                return Check("inactivity", "Access", "Machine inactivity lock configured", "Pass", $"Locks after {t}s of inactivity.", "");
            return Check("inactivity", "Access", "Machine inactivity lock configured", "Warning", "No machine inactivity lock policy set.", "Configure an inactivity lock timeout.");
        }
        catch { return Check("inactivity", "Access", "Machine inactivity lock configured", "Unknown", "Inactivity policy unreadable.", "Configure an inactivity lock timeout."); }
    }

    private static BaselineCheckDto GuestAccount()
    {
        try
        {
            // The WMI query is limited to the local account named exactly Guest. The loop returns
            // on the first row whose Disabled property is a bool.
            using var s = new System.Management.ManagementObjectSearcher("SELECT Disabled FROM Win32_UserAccount WHERE LocalAccount=true AND Name='Guest'");
            foreach (System.Management.ManagementObject o in s.Get())
            {
                if (o["Disabled"] is bool d) return d
                    ? Check("guest", "Accounts", "Guest account disabled", "Pass", "Guest account is disabled.", "")
                    : Check("guest", "Accounts", "Guest account disabled", "Fail", "Guest account is ENABLED.", "Disable the built-in Guest account.");
            }
            // Reached when the query returns no rows, or no row has a bool Disabled property, and
            // reported as Pass.
            return Check("guest", "Accounts", "Guest account disabled", "Pass", "No enabled Guest account found.", "");
        }
        catch { return Check("guest", "Accounts", "Guest account disabled", "Unknown", "Guest account state unreadable.", "Disable the built-in Guest account."); }
    }

    private static BaselineCheckDto AutoRun()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer");
            // Only the exact value 0xFF passes. Any other value, for example 0x7F, and an absent
            // value both yield Warning.
            if (k?.GetValue("NoDriveTypeAutoRun") is int v && v == 0xFF)
                return Check("autorun", "Removable", "AutoRun disabled on all drives", "Pass", "NoDriveTypeAutoRun = 0xFF.", "");
            return Check("autorun", "Removable", "AutoRun disabled on all drives", "Warning", "AutoRun is not fully disabled.", "Set NoDriveTypeAutoRun = 0xFF to disable AutoRun.");
        }
        catch { return Check("autorun", "Removable", "AutoRun disabled on all drives", "Unknown", "AutoRun policy unreadable.", "Disable AutoRun on all drives."); }
    }

    private static BaselineCheckDto Smb1()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters");
            // There are three outcomes. SMB1 = 0 passes and any other integer fails. An absent
            // value gives Warning rather than Unknown, because it is treated as not explicitly
            // set.
            if (k?.GetValue("SMB1") is int v)
                return v == 0
                    ? Check("smb1", "Network", "SMBv1 disabled", "Pass", "SMB1 = 0 (disabled).", "")
                    : Check("smb1", "Network", "SMBv1 disabled", "Fail", "SMB1 is enabled.", "Disable the legacy SMBv1 protocol.");
            return Check("smb1", "Network", "SMBv1 disabled", "Warning", "SMB1 policy not explicitly set.", "Confirm SMBv1 is disabled.");
        }
        catch { return Check("smb1", "Network", "SMBv1 disabled", "Unknown", "SMB1 state unreadable.", "Disable the legacy SMBv1 protocol."); }
    }

    private static BaselineCheckDto RemoteDesktop()
    {
        try
        {
            using var ts = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server");
            // If RDP is denied outright the check passes without looking further. If
            // fDenyTSConnections is absent or not 1, the check moves on to the RDP-Tcp listener's
            // UserAuthentication value.
            if (ts?.GetValue("fDenyTSConnections") is int deny && deny == 1)
                return Check("rdp", "Network", "Remote Desktop hardened", "Pass", "RDP is disabled.", "");
            using var client = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp");
            // UserAuthentication of 1 passes, any other integer is a Warning, and an absent value
            // is Unknown.
            if (client?.GetValue("UserAuthentication") is int nla)
                return nla == 1
                    ? Check("rdp", "Network", "Remote Desktop hardened", "Pass", "RDP enabled with Network Level Authentication.", "")
                    : Check("rdp", "Network", "Remote Desktop hardened", "Warning", "RDP enabled WITHOUT Network Level Authentication.", "Require NLA for RDP, or disable RDP.");
            return Check("rdp", "Network", "Remote Desktop hardened", "Unknown", "RDP state unreadable.", "Require NLA for RDP, or disable RDP.");
        }
        catch { return Check("rdp", "Network", "Remote Desktop hardened", "Unknown", "RDP state unreadable.", "Require NLA for RDP, or disable RDP."); }
    }

    private static BaselineCheckDto PasswordPolicy()
    {
        try
        {
            // Level 0 with a null server reads the local machine's USER_MODALS_INFO_0. A non-zero
            // status or a null buffer goes straight to Unknown.
            if (NetUserModalsGet(null, 0, out var buf) == 0 && buf != IntPtr.Zero)
            {
                // The inner try/finally frees the API-allocated buffer whether or not marshalling
                // succeeds, before any exception reaches the outer catch.
                try
                {
                    var info = System.Runtime.InteropServices.Marshal.PtrToStructure<USER_MODALS_INFO_0>(buf);
                    var min = info.min_passwd_len;
                    // A length of 8 or more passes, 1 to 7 warns, and 0 fails. For example, min=6
                    // gives Warning with the detail "Minimum password length = 6.".
                    var r = min >= 8 ? "Pass" : min >= 1 ? "Warning" : "Fail";
                    return Check("password-policy", "Accounts", "Minimum password length ≥ 8", r, $"Minimum password length = {min}.", "Set a minimum password length of at least 8.");
                }
                finally { NetApiBufferFree(buf); }
            }
            return Check("password-policy", "Accounts", "Minimum password length ≥ 8", "Unknown", "Password policy unreadable.", "Set a minimum password length of at least 8.");
        }
        catch { return Check("password-policy", "Accounts", "Minimum password length ≥ 8", "Unknown", "Password policy unreadable.", "Set a minimum password length of at least 8."); }
    }

    /// <summary>
    /// Shared reader for one HKLM integer value. map turns the integer into a result string, and
    /// the detail is on only when map returned "Pass", otherwise off. A missing value gives Unknown
    /// with "not set/readable"; an exception gives Unknown with "unreadable".
    /// </summary>
    private static BaselineCheckDto Dword(string id, string cat, string title, string subKey, string valueName, Func<int, string> map, string on, string off, string rec)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(subKey);
            if (k?.GetValue(valueName) is int v)
            {
                var r = map(v);
                return Check(id, cat, title, r, r == "Pass" ? on : off, rec);
            }
            return Check(id, cat, title, "Unknown", title + ": not set/readable.", rec);
        }
        catch { return Check(id, cat, title, "Unknown", title + ": unreadable.", rec); }
    }

    /// <summary>
    /// Mirrors the Win32 USER_MODALS_INFO_0 structure as five consecutive 32-bit unsigned fields.
    /// PtrToStructure reads them in declaration order, so the fields must stay in this order.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct USER_MODALS_INFO_0
    {
        public uint min_passwd_len;
        public uint max_passwd_age;
        public uint min_passwd_age;
        public uint force_logoff;
        public uint password_hist_len;
    }

    /// <summary>
    /// Returns a status code that is zero on success. The buffer it returns belongs to the caller,
    /// who must release it with NetApiBufferFree.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("netapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int NetUserModalsGet([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string? server, int level, out IntPtr bufptr);

    [System.Runtime.InteropServices.DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);
}
