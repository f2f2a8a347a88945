/*
 * Reads the security-configuration snapshot from the assessment context and adds a finding for
 * each risky setting it reports, in a fixed order: SMBv1, firewall, guest account, Remote Desktop,
 * Defender, AutoRun. The checks are independent, so any subset can fire, and a snapshot with no
 * risky settings yields an empty list. Nothing is awaited; the list is wrapped in a completed
 * task.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.VulnAssessment;

/// <summary>
/// Turns the scanned security configuration into findings: obsolete SMBv1,
/// disabled firewall/AV, guest account, risky remote administration, and so on.
/// </summary>
public sealed class SecurityConfigFindingGenerator : IFindingGenerator
{
    /// <summary>
    /// Every finding id produced here starts with this value followed by a dot.
    /// </summary>
    public string Id
    {
        get
        {
            return "config";
        }
    }

    public Task<IReadOnlyList<VulnerabilityFinding>> GenerateAsync(VulnAssessmentContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Only the Config part of the context is read; the inventory is not consulted.
        SecurityConfigSnapshot config = context.Config;
        List<VulnerabilityFinding> findings = new();

        // Each check compares against an explicit true, or false in the disabled checks, so only a
        // definite reading of the risky state adds a finding and any other value is skipped.
        if (config.Smb1Enabled == true)
        {
            // This finding and the RDP one pass a seventh argument naming the registry value that
            // shows the setting; the other findings pass six.
            findings.Add(new VulnerabilityFinding(
                "config.smb1",
                "SMBv1 is enabled",
                VulnFindingSeverity.High,
                VulnFindingCategory.SecurityConfiguration,
                "SMBv1 is an obsolete file-sharing protocol vulnerable to wormable exploits (e.g. EternalBlue/WannaCry).",
                "Disable SMBv1 (Windows Features → 'SMB 1.0/CIFS', or Set-SmbServerConfiguration -EnableSMB1Protocol $false).",
                "HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters\\SMB1 = 1"));
        }

        // Here the risk is the setting being off, so the test is against false rather than true.
        if (config.FirewallEnabled == false)
        {
            findings.Add(new VulnerabilityFinding(
                "config.firewall",
                "Windows Firewall is disabled",
                VulnFindingSeverity.High,
                VulnFindingCategory.SecurityConfiguration,
                "One or more Windows Firewall profiles are turned off, exposing the host to network attacks.",
                "Enable the Windows Firewall for all profiles (Domain, Private, Public)."));
        }

        if (config.GuestAccountEnabled == true)
        {
            findings.Add(new VulnerabilityFinding(
                "config.guest",
                "Guest account is enabled",
                VulnFindingSeverity.Medium,
                VulnFindingCategory.SecurityConfiguration,
                "The built-in Guest account is enabled, allowing unauthenticated local access.",
                "Disable the Guest account (net user guest /active:no)."));
        }

        if (config.RdpEnabled == true)
        {
            findings.Add(new VulnerabilityFinding(
                "config.rdp",
                "Remote Desktop (RDP) is enabled",
                VulnFindingSeverity.Medium,
                VulnFindingCategory.SecurityConfiguration,
                "Remote Desktop is enabled; if exposed it is a common attack vector for brute-force and exploitation.",
                "Disable RDP if not required, or restrict it with Network Level Authentication and a firewall rule.",
                "HKLM\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\fDenyTSConnections = 0"));
        }

        // Same pattern as the firewall check: Defender being off is the risky state.
        if (config.DefenderEnabled == false)
        {
            findings.Add(new VulnerabilityFinding(
                "config.defender",
                "Windows Defender antivirus appears disabled",
                VulnFindingSeverity.Medium,
                VulnFindingCategory.SecurityConfiguration,
                "Microsoft Defender antivirus appears to be disabled by policy.",
                "Ensure an active antivirus is protecting the system."));
        }

        // Reported at Low severity, below SMBv1 and the firewall (High) and the guest, RDP and
        // Defender checks (Medium).
        if (config.AutoRunEnabled == true)
        {
            findings.Add(new VulnerabilityFinding(
                "config.autorun",
                "AutoRun/AutoPlay is enabled",
                VulnFindingSeverity.Low,
                VulnFindingCategory.SecurityConfiguration,
                "AutoRun is not fully restricted; malware on removable media can execute automatically.",
                "Set NoDriveTypeAutoRun to 0xFF to disable AutoRun for all drive types."));
        }

        // Returned as a completed task because no step here is asynchronous.
        return Task.FromResult<IReadOnlyList<VulnerabilityFinding>>(findings);
    }
}
