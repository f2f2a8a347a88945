/*
 * Immutable records carrying parental-control data between callers: status and policy queries with
 * their replies, requests that set a profile or the active profile, and a reply holding a success
 * flag, an optional error and the resulting profiles.
 */
namespace LanteLin.Contracts;

public sealed record ParentalStatusDto(
    bool Enabled,
    bool ProviderConfigured,
    string ProviderName,
    int ProfileCount,
    string ActiveProfileId,
    string Summary,
    string Disclaimer);

/// <summary>
/// Has no fields, so its type alone identifies the status query.
/// </summary>
public sealed record GetParentalStatusRequest();

public sealed record GetParentalStatusResponse(ParentalStatusDto Status);

public sealed record ParentalProfileDto(
    string ProfileId,
    string DisplayName,
    IReadOnlyList<string> BlockedCategories);

public sealed record GetParentalPolicyRequest();

public sealed record GetParentalPolicyResponse(
    IReadOnlyList<ParentalProfileDto> Profiles,
    string ActiveProfileId);

public sealed record SetParentalProfileRequest(
    string ProfileId,
    string DisplayName,
    IReadOnlyList<string> BlockedCategories);

public sealed record SetActiveProfileRequest(string ProfileId);

/// <summary>
/// Error is the only nullable member among these records.
/// </summary>
public sealed record ParentalPolicyMutationResponse(
    bool Ok,
    string? Error,
    IReadOnlyList<ParentalProfileDto> Profiles,
    string ActiveProfileId);
