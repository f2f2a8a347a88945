/*
 * Immutable request and response records for network prevention commands, its status, and an
 * operations overview.
 */
namespace LanteLin.Contracts;

public sealed record RemoveBlockRuleRequest(string RuleId);

public sealed record SetPreventionEnabledRequest(bool Enabled);

/// <summary>
/// This record has no fields, so any two instances compare equal and the type alone identifies the
/// request.
/// </summary>
public sealed record ClearAllBlocksRequest;

public sealed record GetPreventionStatusRequest;

public sealed record PreventionResultResponse(bool Ok, string Error);

public sealed record GetPreventionStatusResponse(NetworkPreventionStatus Status);

public sealed record NetworkPreventionSnapshot(
    bool Enabled,
    IReadOnlyList<NetworkBlockRule> Rules);

/// <summary>
/// Only NextScheduledRunUtc is nullable, so an overview can omit the run time while
/// NextScheduledTask is still non-nullable.
/// </summary>
public sealed record OperationsOverviewDto(
    string Edition,
    int PostureScore,
    string PostureRating,
    int DeviceHealthScore,
    string HealthOverall,
    int OpenRemediations,
    int Detections,
    int BlockedDomains,
    int RecentTimelineEvents,
    string NextScheduledTask,
    DateTimeOffset? NextScheduledRunUtc);

public sealed record GetOperationsOverviewRequest;

public sealed record GetOperationsOverviewResponse(OperationsOverviewDto Overview);
