/*
 * Describes the JSON request and reply for reading license state; the reply wraps one LicenseInfo,
 * whose attributes fix the wire names for edition, status, features, expiry and observation state.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteLin.Contracts;

public sealed record LicenseInfo(
    [property: JsonPropertyName("edition")] Edition Edition,
    [property: JsonPropertyName("status")] LicenseStatus Status,
    [property: JsonPropertyName("enabledFeatures")] IReadOnlyList<FeatureId> EnabledFeatures,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("observationState")] LicenseObservationState ObservationState = LicenseObservationState.Unknown);

public sealed record GetLicenseInfoRequest();

public sealed record GetLicenseInfoResponse(
    [property: JsonPropertyName("info")] LicenseInfo Info);
