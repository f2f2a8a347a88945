using LanteLin.Contracts;

namespace LanteLin.Core.Licensing;

/// <summary>
/// Reports the licence as the feature gate sees it. Edition, status, expiry and observation state
/// come from one read of the provider, so they describe the same licence.
/// </summary>
public sealed class LicenseCommandHandler : ILicenseCommandHandler
{
    private readonly FeatureGate _gate;
    private readonly ILicenseProvider _provider;

    public LicenseCommandHandler(FeatureGate gate, ILicenseProvider provider)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    public Task<GetLicenseInfoResponse> GetAsync(GetLicenseInfoRequest request, CancellationToken ct)
    {
        License license = _provider.GetCurrentLicense();
        var info = new LicenseInfo(
            license.Edition, license.Status, _gate.EnabledFeatures, license.ExpiresAt, license.ObservationState);
        return Task.FromResult(new GetLicenseInfoResponse(info));
    }
}
