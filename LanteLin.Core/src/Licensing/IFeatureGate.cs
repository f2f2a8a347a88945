using LanteLin.Contracts;

namespace LanteLin.Core.Licensing;

/// <summary>The capabilities the current licence provides while its status is active or in grace.</summary>
public interface IFeatureGate
{
    Edition CurrentEdition { get; }
    LicenseStatus Status { get; }
    DateTimeOffset? ExpiresAt { get; }
    bool IsEnabled(FeatureId feature);
    IReadOnlyList<FeatureId> EnabledFeatures { get; }
}
