/*
 * Turns request handling for reports into calls on an injected snapshot provider, the static
 * renderer and two file-backed stores. A report goes through `GenerateAsync`: build the snapshot,
 * render it, derive its file name, then record one history entry. Schedule and history requests
 * only pass through to `ReportScheduleStore` and `ReportHistoryStore`. The injected clock is read
 * once per generated report, so tests can fix the timestamp the provider receives.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Reports;

/// <summary>
/// Generates a report snapshot and renders it to the requested format, and
/// manages the report schedule. No network and no analysis of
/// its own: it only reads existing posture state through its injected
/// <see cref="IReportSnapshotProvider"/>.
/// </summary>
public sealed class ReportCommandHandler : IReportCommandHandler
{
    private readonly IReportSnapshotProvider _provider;
    private readonly ReportScheduleStore _schedule;
    private readonly ReportHistoryStore _history;
    /// <summary>
    /// Clock used for the snapshot time; falls back to the system UTC clock when the constructor
    /// gets null.
    /// </summary>
    private readonly Func<DateTimeOffset> _nowUtc;

    /// <summary>Maximum number of history entries a request may ask for.</summary>
    public const int MaxHistory = 500;

    public ReportCommandHandler(
        IReportSnapshotProvider provider,
        ReportScheduleStore schedule,
        ReportHistoryStore history,
        Func<DateTimeOffset>? nowUtc = null)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _schedule = schedule ?? throw new ArgumentNullException(nameof(schedule));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<GenerateReportResponse> GenerateAsync(GenerateReportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The clock is read exactly once here, and the provider stamps the snapshot with that
        // moment.
        var snapshot = await _provider.BuildAsync(request.Kind, _nowUtc(), cancellationToken).ConfigureAwait(false);
        var content = ReportRenderer.Render(snapshot, request.Format);
        var fileName = ReportRenderer.FileName(snapshot, request.Format);
        // History records the snapshot's own timestamp and kind rather than the request's, and the
        // format as its enum name. `Append` swallows its own I/O errors, so a failed write here
        // does not stop the report from being returned.
        _history.Append(new ReportHistoryItemDto(snapshot.GeneratedUtc, snapshot.Kind, request.Format.ToString(), fileName));
        return new GenerateReportResponse(fileName, content, snapshot);
    }

    public Task<GetReportScheduleResponse> GetScheduleAsync(GetReportScheduleRequest request, CancellationToken cancellationToken)
    {
        return Task.FromResult(new GetReportScheduleResponse(_schedule.Get()));
    }

    public Task<SetReportScheduleResponse> SetScheduleAsync(SetReportScheduleRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var saved = _schedule.Set(request.Schedule);
        return Task.FromResult(new SetReportScheduleResponse(true, saved));
    }

    public Task<GetReportHistoryResponse> GetHistoryAsync(GetReportHistoryRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Out-of-range requests are pulled into 1..500 rather than rejected: Max 0 or a negative
        // value reads one entry, and Max 1000 reads 500.
        var max = Math.Clamp(request.Max, 1, MaxHistory);
        return Task.FromResult(new GetReportHistoryResponse(_history.Read(max)));
    }
}
