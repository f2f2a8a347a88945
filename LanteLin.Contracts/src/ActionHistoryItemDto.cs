/*
 * Immutable record for one action history entry: a timestamp with offset, the Event and ActionId
 * strings, and free-text Detail.
 */
namespace LanteLin.Contracts;

public sealed record ActionHistoryItemDto(
    DateTimeOffset TimestampUtc,
    string Event,
    string ActionId,
    string Detail);
