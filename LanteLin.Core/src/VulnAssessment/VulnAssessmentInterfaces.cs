using LanteLin.Contracts;

namespace LanteLin.Core.VulnAssessment;

/// <summary>How a provider's run went.</summary>
public enum VulnProviderState
{
    Ok,
    Degraded,
    Error,
}

/// <summary>What the finding generators look at: the merged inventory and the configuration.</summary>
public sealed record VulnAssessmentContext(SystemInventory Inventory, SecurityConfigSnapshot Config);

/// <summary>Result of reading the security configuration, with the state it was read in.</summary>
public sealed record SecurityConfigResult(
    SecurityConfigSnapshot Config,
    VulnProviderState State,
    string? Message = null);

/// <summary>Findings from one intelligence source, with its status.</summary>
public sealed record IntelligenceResult(
    IReadOnlyList<VulnerabilityFinding> Findings,
    VulnProviderStatus Status);

/// <summary>Reads what is installed (software, browsers, packages).</summary>
public interface IInventoryProvider
{
    string Id { get; }
    Task<InventoryResult> CollectAsync(CancellationToken cancellationToken);
}

/// <summary>Reads the machine's security configuration (SMB1, RDP, AutoRun, Guest, firewall, Defender).</summary>
public interface ISecurityConfigProvider
{
    string Id { get; }
    Task<SecurityConfigResult> CollectAsync(CancellationToken cancellationToken);
}

/// <summary>Turns the context into local findings.</summary>
public interface IFindingGenerator
{
    string Id { get; }
    Task<IReadOnlyList<VulnerabilityFinding>> GenerateAsync(VulnAssessmentContext context, CancellationToken cancellationToken);
}

/// <summary>Matches the inventory against a vulnerability feed (CVE findings).</summary>
public interface IVulnerabilityIntelligenceProvider
{
    string Id { get; }
    Task<IntelligenceResult> QueryAsync(SystemInventory inventory, CancellationToken cancellationToken);
}

/// <summary>Adds facts to existing findings (e.g. known exploitation).</summary>
public interface IFindingEnricher
{
    string Id { get; }
    Task<IntelligenceResult> EnrichAsync(IReadOnlyList<VulnerabilityFinding> findings, CancellationToken cancellationToken);
}

/// <summary>Findings from what the machine can do (exposed capabilities); none are registered yet.</summary>
public interface ICapabilityAnalysisProvider
{
    string Id { get; }
    Task<IReadOnlyList<VulnerabilityFinding>> AnalyzeAsync(VulnAssessmentContext context, CancellationToken cancellationToken);
}
