/*
 * Records for reading and replacing the notification threshold; the set response returns a success
 * flag together with the resulting rules.
 */
namespace LanteLin.Contracts;

public sealed record NotificationRulesDto(string MinSeverity);

public sealed record GetNotificationRulesRequest;

public sealed record GetNotificationRulesResponse(NotificationRulesDto Rules);

public sealed record SetNotificationRulesRequest(NotificationRulesDto Rules);

public sealed record SetNotificationRulesResponse(bool Success, NotificationRulesDto Rules);
