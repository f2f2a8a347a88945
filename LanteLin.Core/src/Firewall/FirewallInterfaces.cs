using LanteLin.Contracts;

namespace LanteLin.Core.Firewall;

/// <summary>Reads the firewall profiles and rule counts (Windows: the firewall COM API).</summary>
public interface IFirewallStatusProvider
{
    Task<FirewallSnapshot> GetSnapshotAsync(CancellationToken cancellationToken);
}

/// <summary>Reads the state of the Windows Firewall service.</summary>
public interface IFirewallServiceStateProvider
{
    FirewallServiceState GetState();
}

/// <summary>Reads the individual firewall rules.</summary>
public interface IFirewallRuleProvider
{
    Task<FirewallRuleExtract> GetRulesAsync(CancellationToken cancellationToken);
}

/// <summary>Applies one operator-approved firewall change; never throws.</summary>
public interface IFirewallRemediator
{
    FirewallRemediationOutcome EnableProfile(FirewallProfile profile);
    FirewallRemediationOutcome SetDefaultInboundBlock(FirewallProfile profile);
    FirewallRemediationOutcome StartFirewallService();
}

/// <summary>Scans the firewall and keeps the last result.</summary>
public interface IFirewallService
{
    FirewallStatus? LastResult { get; }
    Task<FirewallStatus> ScanAsync(CancellationToken cancellationToken);
}

/// <summary>Applies an operator remediation request.</summary>
public interface IFirewallRemediationService
{
    Task<FirewallRemediationResult> ApplyAsync(FirewallRemediationRequest request, CancellationToken cancellationToken);
}

/// <summary>Append-only firewall history.</summary>
public interface IFirewallAudit
{
    void Append(FirewallAuditRecord record);
    IReadOnlyList<FirewallAuditRecord> Read(int max);
}

/// <summary>The last recorded firewall posture.</summary>
public interface IFirewallPostureStore
{
    FirewallPostureSnapshot? Read();
    void Save(FirewallPostureSnapshot snapshot);
}

/// <summary>Records posture changes between scans.</summary>
public interface IFirewallAuditRecorder
{
    void Record(FirewallStatus status);
    IReadOnlyList<FirewallAuditRecord> Read(int max);
}

/// <summary>Firewall status, audit and remediation commands.</summary>
public interface IFirewallCommandHandler
{
    Task<GetFirewallStatusResponse> GetStatusAsync(GetFirewallStatusRequest request, CancellationToken cancellationToken);
    Task<RefreshFirewallStatusResponse> RefreshAsync(RefreshFirewallStatusRequest request, CancellationToken cancellationToken);
    Task<GetFirewallAuditResponse> GetAuditAsync(GetFirewallAuditRequest request, CancellationToken cancellationToken);
    Task<ApplyFirewallRemediationResponse> ApplyRemediationAsync(FirewallRemediationRequestDto request, CancellationToken cancellationToken);
}

/// <summary>The firewall rule browser command.</summary>
public interface IFirewallRuleCommandHandler
{
    Task<GetFirewallRulesResponse> GetRulesAsync(GetFirewallRulesRequest request, CancellationToken cancellationToken);
}
