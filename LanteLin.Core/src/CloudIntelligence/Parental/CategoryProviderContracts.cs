namespace LanteLin.Core.CloudIntelligence.Parental;

/// <summary>What a categorization provider can do; classification needs domain categorization.</summary>
[Flags]
public enum CategoryProviderCapabilities
{
    None = 0,
    DomainCategorization = 1,
    OfflineCatalog = 2,
}

/// <summary>
/// A licensed (or local-catalog) categorization source: destinations in, category ids out, in
/// batches. Destinations it leaves out stay unclassified (fail-open).
/// </summary>
public interface ICategoryProvider
{
    string Name { get; }
    bool IsConfigured { get; }
    CategoryProviderCapabilities Capabilities { get; }
    Task<IReadOnlyList<CategoryMatch>> LookupAsync(IReadOnlyList<CategoryRequest> requests, CancellationToken cancellationToken);
}

/// <summary>Holder of the one active categorization provider; empty until the host registers one.</summary>
public interface ICategoryProviderRegistry
{
    /// <summary>The active provider, or null when none is wired (consumers fail open).</summary>
    ICategoryProvider? Active { get; }

    /// <summary>Makes <paramref name="provider"/> the active provider, replacing any previous one.</summary>
    void Register(ICategoryProvider provider);

    /// <summary>Removes the active provider.</summary>
    void Clear();
}

/// <summary>A read-only host → category ids catalog.</summary>
public interface ICategoryCatalog
{
    int Count { get; }
    bool TryGetCategories(string host, out IReadOnlyList<string> categories);
}
