using LanteLin.Core.PatchMonitoring;
using LanteLin.Core.VulnAssessment;

namespace LanteLin.Service.PatchMonitoring;

/// <summary>
/// The installed applications patch monitoring checks, taken from the vulnerability-assessment
/// inventory providers: every named product with a version, once per name and version. A
/// provider that fails adds nothing.
/// </summary>
public sealed class VulnInventoryInstalledSoftwareProvider : IInstalledSoftwareProvider
{
    private readonly IReadOnlyList<IInventoryProvider> _providers;

    public VulnInventoryInstalledSoftwareProvider(IReadOnlyList<IInventoryProvider> providers)
    {
        _providers = providers ?? throw new ArgumentNullException(nameof(providers));
    }

    public async Task<IReadOnlyList<InstalledApp>> GetAsync(CancellationToken cancellationToken)
    {
        var apps = new List<InstalledApp>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var provider in _providers)
        {
            InventoryResult result;
            try
            {
                result = await provider.CollectAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                continue;
            }

            foreach (var s in result.Inventory.Software)
            {
                if (string.IsNullOrWhiteSpace(s.Name) || string.IsNullOrWhiteSpace(s.Version)) continue;
                if (seen.Add(s.Name.Trim() + "\n" + s.Version.Trim())) apps.Add(new InstalledApp(s.Name.Trim(), s.Version.Trim()));
            }
        }

        return apps;
    }
}
