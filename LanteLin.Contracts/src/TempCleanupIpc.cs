/*
 * Describes the JSON messages for measuring and cleaning temporary files; only the clean request
 * carries data, a confirmation flag.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteLin.Contracts;

public sealed record MeasureTempCleanupRequest();

/// <summary>
/// BytesReclaimable is a long, so totals past 2,147,483,647 bytes still fit.
/// </summary>
public sealed record MeasureTempCleanupResponse(
    [property: JsonPropertyName("bytesReclaimable")] long BytesReclaimable,
    [property: JsonPropertyName("fileCount")] int FileCount,
    [property: JsonPropertyName("locations")] IReadOnlyList<string> Locations);

public sealed record CleanTempFilesRequest(
    [property: JsonPropertyName("confirmed")] bool Confirmed);
