/*
 * Turns firewall commands from clients into calls on the firewall, audit and remediation services,
 * then maps the domain results into flat DTOs that carry enums as their names. Status reads reuse
 * the service's last scan when there is one, while refresh always scans; both build their reply
 * through ToDto. The audit recorder and the remediation service are optional. Without a recorder,
 * audit reads come back empty. Without a remediation service, remediation returns a Failed
 * response instead of throwing. Action and profile names from clients are trimmed and matched
 * without regard to case.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Firewall;

/// <summary>
/// Dispatches <c>GetFirewallStatus</c> / <c>RefreshFirewallStatus</c> through
/// <see cref="IFirewallService"/> (plan §14).
/// </summary>
public sealed class FirewallCommandHandler : IFirewallCommandHandler
{
    /// <summary>
    /// The only required collaborator; the constructor throws ArgumentNullException if it is null.
    /// </summary>
    private readonly IFirewallService _service;
    /// <summary>
    /// May be null, in which case GetAuditAsync returns no records.
    /// </summary>
    private readonly IFirewallAuditRecorder? _auditRecorder;
    /// <summary>
    /// May be null, in which case ApplyRemediationAsync answers Failed for every request.
    /// </summary>
    private readonly IFirewallRemediationService? _remediationService;

    /// <summary>Creates a handler over the service.</summary>
    public FirewallCommandHandler(
        IFirewallService service,
        IFirewallAuditRecorder? auditRecorder = null,
        IFirewallRemediationService? remediationService = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _auditRecorder = auditRecorder;
        _remediationService = remediationService;
    }

    /// <inheritdoc />
    public async Task<GetFirewallStatusResponse> GetStatusAsync(
        GetFirewallStatusRequest request,
        CancellationToken cancellationToken)
    {
        // Non-state-changing: reuse the last scan when present rather than re-scanning.
        var status = _service.LastResult ?? await _service.ScanAsync(cancellationToken).ConfigureAwait(false);
        return new GetFirewallStatusResponse(ToDto(status));
    }

    /// <inheritdoc />
    public async Task<RefreshFirewallStatusResponse> RefreshAsync(
        RefreshFirewallStatusRequest request,
        CancellationToken cancellationToken)
    {
        // Scans on every call, whether or not LastResult is set.
        var status = await _service.ScanAsync(cancellationToken).ConfigureAwait(false);
        return new RefreshFirewallStatusResponse(ToDto(status));
    }

    /// <inheritdoc />
    public Task<GetFirewallAuditResponse> GetAuditAsync(
        GetFirewallAuditRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // request.Max is passed through to the recorder unchanged.
        var records = _auditRecorder?.Read(request.Max) ?? Array.Empty<FirewallAuditRecord>();
        // Kind is sent as its enum name.
        var dtos = records
            .Select(r => new FirewallAuditRecordDto(r.TimestampUtc, r.Kind.ToString(), r.Description, r.IsConcern))
            .ToArray();
        // No awaiting is needed here, so the result is wrapped in an already completed task.
        return Task.FromResult(new GetFirewallAuditResponse(dtos));
    }

    /// <inheritdoc />
    public async Task<ApplyFirewallRemediationResponse> ApplyRemediationAsync(
        FirewallRemediationRequestDto request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // This check runs before the action is parsed, so even a valid action gets the unavailable
        // message here. The reply echoes the raw request strings.
        if (_remediationService is null)
        {
            return new ApplyFirewallRemediationResponse(
                request.Action, request.Profile, FirewallRemediationOutcome.Failed.ToString(),
                "Firewall remediation is not available on this service instance.");
        }

        // For example, " EnableProfile " is trimmed and lowercased to "enableprofile" and maps to
        // EnableProfile, while "enable-profile" yields null.
        var action = ParseRemediationAction(request.Action);
        if (action is null)
        {
            return new ApplyFirewallRemediationResponse(
                request.Action, request.Profile, FirewallRemediationOutcome.Failed.ToString(),
                $"Unknown firewall remediation action: {request.Action}.");
        }

        // An unrecognised or missing profile name does not fail the request; it is passed on as a
        // null profile.
        var result = await _remediationService
            .ApplyAsync(new FirewallRemediationRequest(action.Value, ParseProfileName(request.Profile)), cancellationToken)
            .ConfigureAwait(false);

        // Fields come from the result rather than the request, so the action is reported by its
        // enum name and a null profile stays null.
        return new ApplyFirewallRemediationResponse(
            result.Action.ToString(),
            result.Profile?.ToString(),
            result.Outcome.ToString(),
            result.Message);
    }

    /// <summary>Maps the client action name onto the enum, or <c>null</c> when unknown.</summary>
    public static FirewallRemediationAction? ParseRemediationAction(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "enableprofile" => FirewallRemediationAction.EnableProfile,
        "setdefaultinboundblock" => FirewallRemediationAction.SetDefaultInboundBlock,
        "startfirewallservice" => FirewallRemediationAction.StartFirewallService,
        _ => null,
    };

    /// <summary>Maps the client-facing profile name onto <see cref="FirewallProfile"/>.</summary>
    public static FirewallProfile? ParseProfileName(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "domain" => FirewallProfile.Domain,
        "private" => FirewallProfile.Private,
        "public" => FirewallProfile.Public,
        _ => null,
    };

    /// <summary>
    /// Each nested collection is copied into an array, and every enum is sent as its name. The
    /// global summary and each per-profile summary go through ToSummaryDto.
    /// </summary>
    private static FirewallStatusDto ToDto(FirewallStatus s) => new(
        s.ProviderStatus.ToString(),
        s.Profiles.Select(p => new FirewallProfileStateDto(
            p.Profile.ToString(), p.Enabled, p.DefaultInbound.ToString(), p.DefaultOutbound.ToString(), p.BlockAllInbound)).ToArray(),
        ToSummaryDto(s.GlobalRules),
        s.ProfileRules.Select(pr => new FirewallProfileRuleSummaryDto(pr.Profile.ToString(), ToSummaryDto(pr.Summary), pr.Available)).ToArray(),
        s.RuleSummaryAvailable,
        s.Health.Status.ToString(),
        s.Health.Findings.Select(f => new FirewallFindingDto(f.Code, f.Message, f.IsConcern)).ToArray(),
        s.ServiceState.ToString(),
        s.Recommendations.Select(r => new FirewallRecommendationDto(r.Id, r.Title, r.Detail, r.Severity.ToString())).ToArray(),
        s.ScannedAtUtc,
        s.Message);

    /// <summary>
    /// Copies the six counts in the record's own order.
    /// </summary>
    private static FirewallRuleSummaryDto ToSummaryDto(FirewallRuleSummary r) => new(
        r.Total, r.Enabled, r.Inbound, r.Outbound, r.Allow, r.Block);
}
