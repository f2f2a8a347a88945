/*
 * Immutable records for checking a destination, with per-category block recommendations, and for
 * requesting a block. Each response pairs a success flag with an optional error.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LanteLin.Contracts;

public sealed record ParentalRecommendationDto(
    string Destination,
    string CategoryId,
    bool ShouldBlock,
    string Reason);

public sealed record CheckDestinationRequest(string Destination);

public sealed record CheckDestinationResponse(
    bool Accepted,
    string? Error,
    string? Status,
    IReadOnlyList<ParentalRecommendationDto>? Recommendations);

/// <summary>
/// A null TtlSeconds leaves the block lifetime unspecified.
/// </summary>
public sealed record ApplyParentalBlockRequest(string Destination, int? TtlSeconds);

public sealed record ApplyParentalBlockResponse(bool Ok, string? Error, string? RuleId);
