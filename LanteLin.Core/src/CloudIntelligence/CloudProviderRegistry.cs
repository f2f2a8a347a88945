/*
 * Holds at most one active reputation provider behind a lock. Register replaces any earlier
 * provider, and Clear removes it.
 */
namespace LanteLin.Core.CloudIntelligence;
public sealed class CloudProviderRegistry : ICloudProviderRegistry
{
    private readonly object _gate = new();
    private ICloudReputationProvider? _active;

    public ICloudReputationProvider? Active { get { lock (_gate) { return _active; } } }

    public void Register(ICloudReputationProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        lock (_gate) { _active = provider; }
    }

    public void Clear() { lock (_gate) { _active = null; } }
}
