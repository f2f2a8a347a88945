/*
 * Groups six lists of pluggable components for the vulnerability-assessment engine. Every
 * constructor argument is optional, and any left unset becomes an empty list, so no property is
 * ever null.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.VulnAssessment;

/// <summary>
/// Modular providers the vulnerability-assessment engine runs.
/// </summary>
public sealed class VulnAssessmentProviders
{
    /// <summary>
    /// Callers can pass only the lists they need by name, for example just findingGenerators; the
    /// rest default to null and are replaced below.
    /// </summary>
    public VulnAssessmentProviders(
        IReadOnlyList<IInventoryProvider>? inventoryProviders = null,
        IReadOnlyList<ISecurityConfigProvider>? configProviders = null,
        IReadOnlyList<IFindingGenerator>? findingGenerators = null,
        IReadOnlyList<IVulnerabilityIntelligenceProvider>? intelligenceProviders = null,
        IReadOnlyList<IFindingEnricher>? enrichers = null,
        IReadOnlyList<ICapabilityAnalysisProvider>? capabilityProviders = null)
    {
        // Empty arrays stand in for null so consumers can iterate each list without null checks; a
        // list that is passed in is kept by reference.
        InventoryProviders = inventoryProviders ?? Array.Empty<IInventoryProvider>();
        ConfigProviders = configProviders ?? Array.Empty<ISecurityConfigProvider>();
        FindingGenerators = findingGenerators ?? Array.Empty<IFindingGenerator>();
        IntelligenceProviders = intelligenceProviders ?? Array.Empty<IVulnerabilityIntelligenceProvider>();
        Enrichers = enrichers ?? Array.Empty<IFindingEnricher>();
        CapabilityProviders = capabilityProviders ?? Array.Empty<ICapabilityAnalysisProvider>();
    }

    public IReadOnlyList<IInventoryProvider> InventoryProviders { get; }

    public IReadOnlyList<ISecurityConfigProvider> ConfigProviders { get; }

    public IReadOnlyList<IFindingGenerator> FindingGenerators { get; }

    public IReadOnlyList<IVulnerabilityIntelligenceProvider> IntelligenceProviders { get; }

    public IReadOnlyList<IFindingEnricher> Enrichers { get; }

    public IReadOnlyList<ICapabilityAnalysisProvider> CapabilityProviders { get; }
}
