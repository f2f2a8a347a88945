namespace LanteLin.Contracts;

/// <summary>One watchdog pass as recorded in its audit log.</summary>
public sealed record WatchdogHistoryItemDto(DateTimeOffset TimestampUtc, string Action, string ObservedState, string? Detail);

/// <summary>The newest Max watchdog records.</summary>
public sealed record GetWatchdogHistoryRequest(int Max);

/// <summary>Items come newest first.</summary>
public sealed record GetWatchdogHistoryResponse(IReadOnlyList<WatchdogHistoryItemDto> Items);
