/*
 * Immutable record for one software change entry: a timestamp with offset, plus the Change, Name
 * and Detail strings.
 */
namespace LanteLin.Contracts;

public sealed record SoftwareChangeItemDto(
    DateTimeOffset TimestampUtc,
    string Change,
    string Name,
    string Detail);
