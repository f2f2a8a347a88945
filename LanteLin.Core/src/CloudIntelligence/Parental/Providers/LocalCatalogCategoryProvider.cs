/*
 * Answers category requests synchronously from an ICategoryCatalog, and reports itself as
 * configured only while the catalog has entries.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LanteLin.Core.CloudIntelligence.Parental.Providers;

/// <summary>
/// Local (offline) category provider backed by a packaged policy catalog. Deterministic; needs no
/// network and no credentials.
/// </summary>
public sealed class LocalCatalogCategoryProvider : ICategoryProvider
{
    private readonly ICategoryCatalog _catalog;

    public LocalCatalogCategoryProvider(ICategoryCatalog catalog, string name = "LocalCatalog")
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        Name = name;
    }

    public string Name { get; }
    public bool IsConfigured => _catalog.Count > 0;
    public CategoryProviderCapabilities Capabilities =>
        CategoryProviderCapabilities.DomainCategorization | CategoryProviderCapabilities.OfflineCatalog;

    /// <summary>
    /// Returns a task that has already completed, and the cancellation token is never checked.
    /// </summary>
    public Task<IReadOnlyList<CategoryMatch>> LookupAsync(IReadOnlyList<CategoryRequest> requests, CancellationToken cancellationToken)
    {
        // Synchronous catalog read.
        try
        {
            var matches = new List<CategoryMatch>();
            foreach (var request in requests)
            {
                // Null requests, destinations the catalog lacks and empty category lists produce
                // no match, so the result can be shorter than the request list.
                if (request is not null && _catalog.TryGetCategories(request.Destination, out var cats) && cats.Count > 0)
                {
                    matches.Add(new CategoryMatch(request.Destination, cats));
                }
            }
            return Task.FromResult<IReadOnlyList<CategoryMatch>>(matches);
        }
        catch
        {
            // An exception from the catalog gives an empty list instead of a faulted task, which
            // discards any matches already collected.
            return Task.FromResult<IReadOnlyList<CategoryMatch>>(Array.Empty<CategoryMatch>());
        }
    }
}
