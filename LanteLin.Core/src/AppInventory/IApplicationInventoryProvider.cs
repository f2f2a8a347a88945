using LanteLin.Core.VulnAssessment;

namespace LanteLin.Core.AppInventory;

/// <summary>Supplies the installed software; null when it could not be read.</summary>
public interface IApplicationInventoryProvider
{
    /// <summary>Where the list comes from, e.g. "registry".</summary>
    string Source { get; }

    Task<IReadOnlyList<InstalledSoftware>?> GetAsync(CancellationToken cancellationToken);
}
