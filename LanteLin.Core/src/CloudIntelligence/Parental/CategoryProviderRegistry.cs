using LanteLin.Core.CloudIntelligence;

namespace LanteLin.Core.CloudIntelligence.Parental;

/// <summary>
/// Concrete <see cref="ICategoryProviderRegistry"/> — thread-safe, mutable holder for the active
/// licensed categorization source (<see cref="Active"/>; <see cref="Register"/> / <see cref="Clear"/>).
/// When the host wires Parental Control, a licensed <see cref="ICategoryProvider"/> is registered
/// here; when nothing is wired the registry stays empty and consumers fail OPEN. Does NO
/// classification itself — purely a holder for the active provider.
/// </summary>
public sealed class CategoryProviderRegistry : ICategoryProviderRegistry
{
    /// <summary>
    /// Guards _active so Register, Clear and reads see a single provider reference; the provider
    /// itself is not synchronized here.
    /// </summary>
    private readonly object _gate = new();
    private ICategoryProvider? _active;

    /// <inheritdoc />
    public ICategoryProvider? Active
    {
        get
        {
            lock (_gate)
            {
                return _active;
            }
        }
    }

    /// <inheritdoc />
    public void Register(ICategoryProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        lock (_gate)
        {
            // Registering replaces any previous provider; there is at most one active source.
            _active = provider;
        }
    }

    /// <inheritdoc />
    public void Clear()
    {
        lock (_gate)
        {
            // After clearing, consumers see null and fail open.
            _active = null;
        }
    }
}
