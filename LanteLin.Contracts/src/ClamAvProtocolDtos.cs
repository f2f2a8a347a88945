/*
 * Immutable records that report ClamAV connection status through a request with no fields and a
 * response wrapping one status record.
 */
using System.Text.Json.Serialization;

namespace LanteLin.Contracts;

/// <summary>
/// Trailing parameters have defaults, so the record can be built from the first six values alone;
/// Phase and DefinitionState then read "Unknown".
/// </summary>
public sealed record ClamAvStatusDto(
    bool Enabled,
    bool Reachable,
    string State,
    string Version,
    string Endpoint,
    string Message,
    string Phase = "Unknown",
    string? DefinitionVersion = null,
    DateTimeOffset? DefinitionsUpdatedUtc = null,
    double DefinitionAgeDays = 0.0,
    string DefinitionState = "Unknown",
    bool Updating = false,
    bool Initializing = false);

public sealed record GetClamAvStatusRequest();

public sealed record GetClamAvStatusResponse(ClamAvStatusDto Status);
