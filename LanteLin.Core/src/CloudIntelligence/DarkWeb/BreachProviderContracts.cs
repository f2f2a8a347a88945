namespace LanteLin.Core.CloudIntelligence.DarkWeb;

/// <summary>What a breach provider can answer; the lookup path needs email lookups.</summary>
[Flags]
public enum BreachProviderCapabilities
{
    None = 0,
    EmailLookup = 1,
}

/// <summary>
/// A vendor-neutral breach lookup source. It receives consented requests in batches and answers
/// per correlation handle, so results never need to echo the email back.
/// </summary>
public interface IBreachProvider
{
    string Name { get; }
    bool IsConfigured { get; }
    BreachProviderCapabilities Capabilities { get; }
    Task<IReadOnlyList<BreachLookupResult>> LookupAsync(IReadOnlyList<BreachRequest> requests, CancellationToken cancellationToken);
}

/// <summary>Holder of the one active breach provider; empty until the host registers one.</summary>
public interface IBreachProviderRegistry
{
    IBreachProvider? Active { get; }
}
