using Microsoft.Win32;
using LanteLin.Core.VulnAssessment;
using LanteLin.Service.Firewall;
using LanteLin.Service.Utilities;

namespace LanteLin.Service.VulnAssessment;

/// <summary>
/// The security settings the finding generators read: SMBv1 (SMB server configuration), the Guest
/// account, AutoRun, Remote Desktop (registry), the firewall profiles (firewall COM object) and
/// Defender (its WMI status). A setting that cannot be read stays null.
/// </summary>
public sealed class WindowsSecurityConfigProvider : ISecurityConfigProvider
{
    public string Id => "windows-config";

    public async Task<SecurityConfigResult> CollectAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
            return new SecurityConfigResult(SecurityConfigSnapshot.Unknown, VulnProviderState.Error,
                "Security configuration is only read on Windows.");

        var firewall = await new WindowsFirewallStatusProvider().GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        var snapshot = await Task.Run(() => new SecurityConfigSnapshot(
            Smb1Enabled: Smb1(),
            GuestAccountEnabled: Wmi.Query("SELECT Disabled FROM Win32_UserAccount WHERE LocalAccount=true AND SID LIKE '%-501'")
                .Select(r => r["Disabled"] is bool d ? !d : (bool?)null).FirstOrDefault(),
            AutoRunEnabled: AutoRun(),
            RdpEnabled: Dword(@"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections") is int deny ? deny == 0 : null,
            FirewallEnabled: firewall.Profiles.Count > 0 ? firewall.Profiles.All(p => p.Enabled) : null,
            DefenderEnabled: Wmi.Query("SELECT AntivirusEnabled FROM MSFT_MpComputerStatus", @"root\Microsoft\Windows\Defender")
                .Select(r => r["AntivirusEnabled"] as bool?).FirstOrDefault()), cancellationToken).ConfigureAwait(false);

        bool anyUnknown = snapshot.Smb1Enabled is null || snapshot.GuestAccountEnabled is null || snapshot.AutoRunEnabled is null
            || snapshot.RdpEnabled is null || snapshot.FirewallEnabled is null || snapshot.DefenderEnabled is null;
        return new SecurityConfigResult(snapshot, anyUnknown ? VulnProviderState.Degraded : VulnProviderState.Ok,
            anyUnknown ? "Some security settings could not be read." : null);
    }

    private static bool? Smb1()
    {
        var server = Wmi.Query("SELECT EnableSMB1Protocol FROM MSFT_SmbServerConfiguration", @"root\Microsoft\Windows\SMB");
        if (server.Count > 0 && server[0]["EnableSMB1Protocol"] is bool b) return b;
        return Dword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "SMB1") is int v ? v != 0 : null;
    }

    // AutoRun is off only when NoDriveTypeAutoRun disables it for every drive type (0xFF).
    private static bool? AutoRun()
    {
        var v = Dword(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoDriveTypeAutoRun");
        return v is null ? true : (v.Value & 0xFF) != 0xFF;
    }

    private static int? Dword(string path, string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            return key?.GetValue(name) as int?;
        }
        catch
        {
            return null;
        }
    }
}
