/*
 * Describes the JSON messages for online activation and trial-notice acknowledgment; the
 * attributes pin the wire names, so renaming a property leaves the JSON unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteLin.Contracts;

public sealed record ActivateOnlineResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("seatsRemaining")] int? SeatsRemaining,
    [property: JsonPropertyName("status")] ActivationStatusDto Status);

/// <summary>
/// Carries no data, so it serializes as an empty JSON object.
/// </summary>
public sealed record AcknowledgeTrialNoticeRequest;

public sealed record AcknowledgeTrialNoticeResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("status")] ActivationStatusDto Status);
