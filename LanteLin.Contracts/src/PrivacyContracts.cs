/*
 * Immutable request and response records for reading per-browser privacy data, cleaning chosen
 * browser data and getting a privacy score, with each request record paired with a response
 * record.
 */
using System.Collections.Generic;

namespace LanteLin.Contracts;

public sealed record GetBrowserPrivacyRequest;

public sealed record GetBrowserPrivacyResponse(
    IReadOnlyList<BrowserPrivacyDto> Browsers);

/// <summary>
/// Cache, Cookies, History and Downloads each pick one kind of data to clean, and Confirmed travels
/// with them.
/// </summary>
public sealed record CleanBrowserDataRequest(
    string Browser,
    bool Confirmed,
    bool Cache,
    bool Cookies,
    bool History,
    bool Downloads);

public sealed record CleanBrowserDataResponse(
    bool Success,
    long BytesFreed,
    IReadOnlyList<string> Cleared,
    IReadOnlyList<string> Skipped,
    string? Error);

public sealed record PrivacyScoreDto(int Score, string Rating, IReadOnlyList<string> Notes);

public sealed record GetPrivacyScoreRequest;

public sealed record GetPrivacyScoreResponse(PrivacyScoreDto Score);
