/*
 * Immutable record comparing a named item's installed version with a recommended one; CVE fields
 * default to unassessed, zero counts.
 */
using System;
using System.Text.Json.Serialization;

namespace LanteLin.Contracts;

public sealed record PatchFindingDto(
    string Name,
    string InstalledVersion,
    string RecommendedVersion,
    string Status,
    string Source,
    DateTimeOffset? BaselineAsOf,
    bool CveAssessed = false,
    int CveCount = 0,
    int KnownExploitedCount = 0);
