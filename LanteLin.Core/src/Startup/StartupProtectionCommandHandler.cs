/*
 * Serves the startup-protection commands by passing each one to the protection service or to the
 * optional reputation service, then turning the result into contract DTOs. Status, rescan and
 * accept-baseline all build their response from a scan result through ToDto. ToDto also adds the
 * live-monitoring flag, read from the supplied callback at that moment. Reset returns a fixed
 * confirmation, and the audit command maps the stored records straight into DTOs.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Startup;

public sealed class StartupProtectionCommandHandler : IStartupProtectionCommandHandler
{
    private readonly IStartupProtectionService _service;
    private readonly Func<bool> _monitoringActive;
    private readonly IStartupReputationService? _reputationService;

    public StartupProtectionCommandHandler(IStartupProtectionService service, Func<bool>? monitoringActive = null, IStartupReputationService? reputationService = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        // Without a callback, MonitoringActive is always reported as false.
        _monitoringActive = monitoringActive ?? (() => false);
        _reputationService = reputationService;
    }

    public async Task<GetStartupProtectionStatusResponse> GetStatusAsync(GetStartupProtectionStatusRequest request, CancellationToken cancellationToken)
    {
        // Uses the cached last result when there is one and scans only when it is null, so a
        // status request can return an older result until a rescan runs.
        var result = _service.LastResult ?? await _service.ScanAsync(cancellationToken).ConfigureAwait(false);
        return new GetStartupProtectionStatusResponse(ToDto(result));
    }

    public async Task<RescanStartupResponse> RescanAsync(RescanStartupRequest request, CancellationToken cancellationToken)
    {
        var result = await _service.ScanAsync(cancellationToken).ConfigureAwait(false);
        return new RescanStartupResponse(ToDto(result));
    }

    public async Task<AcceptStartupBaselineResponse> AcceptBaselineAsync(AcceptStartupBaselineRequest request, CancellationToken cancellationToken)
    {
        var result = await _service.AcceptCurrentAsBaselineAsync(cancellationToken).ConfigureAwait(false);
        return new AcceptStartupBaselineResponse(ToDto(result));
    }

    public async Task<ResetStartupBaselineResponse> ResetBaselineAsync(ResetStartupBaselineRequest request, CancellationToken cancellationToken)
    {
        await _service.ResetBaselineAsync(cancellationToken).ConfigureAwait(false);
        return new ResetStartupBaselineResponse(true, "Startup baseline reset. It will be re-established on the next scan.");
    }

    public Task<GetStartupBaselineAuditResponse> GetAuditAsync(GetStartupBaselineAuditRequest request, CancellationToken cancellationToken)
    {
        // request.Max goes to ReadAudit unchanged, and each enum action is sent as its name
        // string.
        var records = _service.ReadAudit(request.Max)
            .Select(r => new StartupBaselineAuditRecordDto(r.TimestampUtc, r.Action.ToString(), r.EntryCount, r.Note))
            .ToArray();
        return Task.FromResult(new GetStartupBaselineAuditResponse(records));
    }

    public async Task<GetStartupReputationResponse> GetReputationAsync(GetStartupReputationRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // With no reputation service configured, the call still succeeds, returning an empty list
        // and a default timestamp instead of throwing.
        if (_reputationService is null)
            return new GetStartupReputationResponse(Array.Empty<StartupEntryReputationDto>(), default);

        // request.Refresh is forwarded unchanged to the reputation service.
        var result = await _reputationService.AssessAsync(request.Refresh, cancellationToken).ConfigureAwait(false);
        var items = result.Entries
            .Select(r => new StartupEntryReputationDto(
                Source: r.Entry.Source.ToString(),
                Location: r.Entry.Location,
                Name: r.Entry.Name,
                Command: r.Entry.Command,
                Reputation: r.Reputation.ToString(),
                Reasons: r.Reasons))
            .ToArray();
        return new GetStartupReputationResponse(items, result.AssessedAtUtc);
    }

    private StartupProtectionStatusDto ToDto(StartupScanResult result)
    {
        // Counts entries per source; a source with no entries is left out of the list, not shown
        // with a zero count.
        var sources = result.Entries
            .GroupBy(e => e.Source)
            .Select(g => new StartupSourceCount(g.Key.ToString(), g.Count()))
            .ToArray();

        // Among the results StartupDiff.Compare produces, only Modified changes carry a
        // PreviousCommand; for the others it stays null.
        var changes = result.Changes
            .Select(c => new StartupChangeDto(
                ChangeType: c.Type.ToString(),
                Entry: new AutostartEntryDto(c.Entry.Source.ToString(), c.Entry.Location, c.Entry.Name, c.Entry.Command),
                PreviousCommand: c.PreviousCommand))
            .ToArray();

        // The monitoring flag is read each time this conversion runs, so it shows the monitor
        // state when the response is built, not when the scan ran.
        return new StartupProtectionStatusDto(
            TotalEntries: result.Entries.Count,
            CountsBySource: sources,
            Changes: changes,
            BaselineState: result.BaselineState.ToString(),
            LastScanUtc: result.ScannedAtUtc,
            Message: result.Message,
            MonitoringActive: _monitoringActive());
    }
}
