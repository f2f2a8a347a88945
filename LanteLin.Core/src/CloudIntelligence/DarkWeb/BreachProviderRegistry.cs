namespace LanteLin.Core.CloudIntelligence.DarkWeb;

/// <summary>
/// Thread-safe holder of the active breach provider. Nothing is registered by default, so lookups
/// report Offline until a provider is wired.
/// </summary>
public sealed class BreachProviderRegistry : IBreachProviderRegistry
{
    private readonly object _gate = new();
    private IBreachProvider? _active;

    public IBreachProvider? Active { get { lock (_gate) { return _active; } } }

    public void Register(IBreachProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        // A second Register replaces the first provider rather than adding to it.
        lock (_gate) { _active = provider; }
    }

    public void Clear() { lock (_gate) { _active = null; } }
}
