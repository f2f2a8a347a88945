/*
 * Immutable record holding one snapshot of license activation: edition, status, expiry,
 * installation id and trial details.
 */
namespace LanteLin.Contracts;

/// <summary>
/// Callers may omit the trailing fields, which default to Unknown, false, false and 0.
/// </summary>
public sealed record ActivationStatusDto(
    Edition Edition,
    LicenseStatus Status,
    DateTimeOffset? ExpiresAt,
    string InstallationId,
    bool IsActivated,
    string State,
    string Summary,
    LicenseObservationState ObservationState = LicenseObservationState.Unknown,
    bool TrialNoticePending = false,
    bool TrialEnded = false,
    int TrialDaysRemaining = 0);
