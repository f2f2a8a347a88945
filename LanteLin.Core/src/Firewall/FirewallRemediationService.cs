/*
 * Carries out one operator remediation request from start to finish. It checks that a profile is
 * present when the action needs one, hands the change to the remediator and turns the outcome into
 * a message. That message goes into the firewall history as a Remediation record and into the log.
 * Only a successful change triggers a rescan through the firewall service, so its kept result
 * reflects the change. A missing profile ends the request early with Failed and leaves no history
 * entry, log line or rescan.
 */
using LanteLin.Core.Hosting;

namespace LanteLin.Core.Firewall;

/// <summary>
/// Applies one operator-approved remediation (enable a profile, block inbound by default, start the
/// firewall service), writes it to the firewall history and rescans so the status shows the result.
/// </summary>
public sealed class FirewallRemediationService : IFirewallRemediationService
{
    private readonly IFirewallService _firewall;
    private readonly IFirewallRemediator _remediator;
    private readonly IFirewallAudit _audit;
    private readonly IServiceLog _log;
    private readonly Func<DateTimeOffset> _nowUtc;

    public FirewallRemediationService(
        IFirewallService firewall,
        IFirewallRemediator remediator,
        IFirewallAudit audit,
        IServiceLog? log = null,
        Func<DateTimeOffset>? nowUtc = null)
    {
        _firewall = firewall ?? throw new ArgumentNullException(nameof(firewall));
        _remediator = remediator ?? throw new ArgumentNullException(nameof(remediator));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        _log = log ?? NullServiceLog.Instance;
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    /// <inheritdoc />
    public async Task<FirewallRemediationResult> ApplyAsync(FirewallRemediationRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Profile actions need a profile; the service action ignores it.
        if (request.Action != FirewallRemediationAction.StartFirewallService && request.Profile is null)
        {
            return new FirewallRemediationResult(
                request.Action, null, FirewallRemediationOutcome.Failed, "A firewall profile (Domain, Private or Public) is required.");
        }

        // Values outside the three defined actions, such as an integer cast to the enum, fall to
        // Failed without touching the remediator.
        var outcome = request.Action switch
        {
            FirewallRemediationAction.EnableProfile => _remediator.EnableProfile(request.Profile!.Value),
            FirewallRemediationAction.SetDefaultInboundBlock => _remediator.SetDefaultInboundBlock(request.Profile!.Value),
            FirewallRemediationAction.StartFirewallService => _remediator.StartFirewallService(),
            _ => FirewallRemediationOutcome.Failed,
        };
        // The service action never reports a profile, even when the request carried one. So the
        // message reads "StartFirewallService applied to the Windows Firewall service.", while
        // EnableProfile on Public reads "EnableProfile applied to the Public profile."
        var profile = request.Action == FirewallRemediationAction.StartFirewallService ? null : request.Profile;
        var target = profile is null ? "the Windows Firewall service" : $"the {profile} profile";
        var message = outcome switch
        {
            FirewallRemediationOutcome.Applied => $"{request.Action} applied to {target}.",
            FirewallRemediationOutcome.AccessDenied => $"{request.Action} on {target} needs administrator rights.",
            _ => $"{request.Action} on {target} failed.",
        };

        // The record is written before any rescan, so it exists even if the rescan fails or is
        // cancelled. AccessDenied and Failed are both flagged as concerns.
        _audit.Append(new FirewallAuditRecord(
            _nowUtc(), FirewallAuditEventKind.Remediation, message, IsConcern: outcome != FirewallRemediationOutcome.Applied));
        _log.Info($"[Firewall] Remediation: {message}");

        if (outcome == FirewallRemediationOutcome.Applied)
        {
            try
            {
                // The scan result is not used here; the firewall service keeps it as its last
                // result. Cancellation escapes to the caller after the history entry is already
                // written. Any other failure is only logged, and the result below still reports
                // Applied.
                await _firewall.ScanAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.Warn($"[Firewall] Rescan after remediation failed: {ex.Message}");
            }
        }

        return new FirewallRemediationResult(request.Action, profile, outcome, message);
    }
}
