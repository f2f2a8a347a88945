using LanteLin.Core.AppInventory;
using LanteLin.Core.VulnAssessment;

namespace LanteLin.Service.AppInventory;

/// <summary>
/// Provider nativo Windows: delega en el <see cref="IInventoryProvider"/>
/// existente (lector del registro Uninstall) y expone su software instalado.
/// Si el inventario del registro falla, devuelve lista vacía.
/// </summary>
public sealed class WindowsApplicationInventoryProvider : IApplicationInventoryProvider
{
    private readonly IInventoryProvider _inner;

    public WindowsApplicationInventoryProvider(IInventoryProvider inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    /// <summary>
    /// Reported as the source even when the empty fallback is returned.
    /// </summary>
    public string Source => "registry";

    public async Task<IReadOnlyList<InstalledSoftware>?> GetAsync(CancellationToken cancellationToken)
    {
        try
        {
            var snap = await _inner.CollectAsync(cancellationToken).ConfigureAwait(false);
            return snap.Inventory.Software;
        }
        catch
        {
            // Every exception, cancellation included, lands here, so callers always get an empty
            // list and can't tell a failed registry read from a machine with nothing installed.
            return Array.Empty<InstalledSoftware>();
        }
    }
}
