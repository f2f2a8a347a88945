using System;
using System.Collections.Generic;

namespace LanteLin.Contracts;

/// <summary>
/// ModifiedAtUtc defaults to null, meaning the rule has not been edited since CreatedAtUtc. Id
/// identifies the rule, and Note is free text carried alongside Value.
/// </summary>
public sealed record ExclusionRule(
    string Id,
    ExclusionKind Kind,
    string Value,
    ExclusionReason Reason,
    string Note,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ModifiedAtUtc = default);

// Service to GUI answer: the current exclusion list, structured with all fields
// (product-spec.md — wayfinding scoping: show every setting and its value).
public sealed record ListExclusionsResponse(IReadOnlyList<ExclusionRule> Exclusions);

// GUI to Service: fetch the current exclusions (Table K, portable-features.md).
public sealed record ListExclusionsRequest;
