using LanteLin.Contracts;
namespace LanteLin.Core.CloudIntelligence;

/// <summary>What a cloud reputation provider can answer; the service only asks for hash reputation.</summary>
[Flags]
public enum CloudProviderCapabilities
{
    None = 0,
    HashReputation = 1,
}

/// <summary>A provider's verdict for one hash. Unknown means no cloud evidence, never Clean.</summary>
public enum CloudReputationVerdict
{
    Unknown = 0,
    Clean,
    Suspicious,
    Malicious,
}

/// <summary>
/// A hash-only cloud reputation source. It receives validated SHA-256 requests in batches and
/// answers with one verdict per hash it knows; hashes it leaves out stay Unknown.
/// </summary>
public interface ICloudReputationProvider
{
    string Name { get; }
    bool IsConfigured { get; }
    CloudProviderCapabilities Capabilities { get; }
    Task<IReadOnlyList<CloudReputation>> LookupAsync(IReadOnlyList<CloudReputationRequest> requests, CancellationToken cancellationToken);
}

/// <summary>Holder of the one active cloud provider; empty until the host registers one.</summary>
public interface ICloudProviderRegistry
{
    ICloudReputationProvider? Active { get; }
    void Register(ICloudReputationProvider provider);
    void Clear();
}
