using LanteLin.Contracts;

namespace LanteLin.Core.Update;

// The handler for the update IPC methods. It maps the typed Contracts requests to
// the injectable UpdateOrchestrator (the only authority to check/approve/install)
// and back to the typed Contracts responses. It only forwards the orchestrator's
// real status; it never synthesizes success.
//
// SetChannelAsync and ReportUserActivityAsync forward the channel/auto-check
// settings and the caller's idle measurement to the optional setters supplied by
// the host.
public sealed class UpdateIpcHandler : IUpdateIpcHandler
{
    private readonly IUpdateOrchestrator _orchestrator;
    /// <summary>
    /// Current version may be null, and is passed through to the DTO as null.
    /// </summary>
    private readonly Func<string?> _currentVersion;
    private readonly Func<string?> _channel;
    private readonly Func<bool> _autoCheck;
    private readonly Action<string, bool>? _setChannel;
    private readonly Action<long>? _reportUserActivityMillis;

    // setChannel / reportUserActivityMillis are optional; when absent the
    // corresponding requests are acknowledged without effect.
    public UpdateIpcHandler(IUpdateOrchestrator orchestrator,
        Func<string?> currentVersion,
        Func<string> channel,
        Func<bool> autoCheck,
        Action<string, bool>? setChannel = null,
        Action<long>? reportUserActivityMillis = null)
    {
        _orchestrator = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));
        _currentVersion = currentVersion ?? throw new ArgumentNullException(nameof(currentVersion));
        // The constructor takes a non-nullable channel delegate while the field is nullable; Dto
        // passes whatever it returns.
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _autoCheck = autoCheck ?? throw new ArgumentNullException(nameof(autoCheck));
        _setChannel = setChannel;
        _reportUserActivityMillis = reportUserActivityMillis;
    }

    /// <summary>
    /// Version, channel and auto-check are read at reply time, so each response reflects the host's
    /// current values, not those at construction.
    /// </summary>
    private UpdateStatusDto Dto(UpdateStatus s) =>
        new(s.State.ToString(), s.Message, _currentVersion(), s.AvailableVersion, _channel(), _autoCheck(), s.ReleaseId);

    public Task<GetUpdateStatusResponse> GetStatusAsync(GetUpdateStatusRequest request, CancellationToken cancellationToken)
        => Task.FromResult(new GetUpdateStatusResponse(Dto(_orchestrator.GetStatus())));

    public async Task<CheckForUpdatesResponse> CheckAsync(CheckForUpdatesRequest request, CancellationToken cancellationToken)
    {
        var status = await _orchestrator.CheckAsync(cancellationToken).ConfigureAwait(false);
        return new CheckForUpdatesResponse(Dto(status));
    }

    public async Task<InstallUpdateResponse> InstallAsync(InstallUpdateRequest request, CancellationToken cancellationToken)
    {
        // The release id is forwarded unvalidated; the orchestrator and installer decide whether
        // it is acceptable.
        var status = await _orchestrator.InstallAsync(request.ReleaseId, cancellationToken).ConfigureAwait(false);
        return new InstallUpdateResponse(Dto(status));
    }

    public async Task<ApproveUpdateResponse> ApproveAsync(ApproveUpdateRequest request, CancellationToken cancellationToken)
    {
        // Approval is bound to the requested release; the orchestrator resolves it.
        var status = await _orchestrator.ApproveAsync(request.ReleaseId, cancellationToken).ConfigureAwait(false);
        return new ApproveUpdateResponse(Dto(status));
    }

    public Task<SetUpdateChannelResponse> SetChannelAsync(SetUpdateChannelRequest request, CancellationToken cancellationToken)
    {
        // Without a setter the request is a no-op, yet the reply still carries current status so
        // the caller sees the unchanged channel.
        _setChannel?.Invoke(request.Channel, request.AutoCheck);
        return Task.FromResult(new SetUpdateChannelResponse(Dto(_orchestrator.GetStatus())));
    }

    public Task<ReportUserActivityResponse> ReportUserActivityAsync(ReportUserActivityRequest request, CancellationToken cancellationToken)
    {
        // The idle value is forwarded as given, with no range check; without a reporter it is
        // dropped.
        _reportUserActivityMillis?.Invoke(request.IdleMilliseconds);
        return Task.FromResult(new ReportUserActivityResponse());
    }
}
