/*
 * Turns scan request messages into calls on the orchestrator. Each method rejects a null request
 * and passes the caller's token along with either the job id or, for a start, the inner scan
 * request. It then wraps the orchestrator's status or result in the matching response type. The
 * handler keeps no state beyond the orchestrator reference.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Scanning;

public sealed class ScanCommandHandler : IScanCommandHandler
{
    private readonly IScanOrchestrator _orchestrator;

    public ScanCommandHandler(IScanOrchestrator orchestrator)
    {
        _orchestrator = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));
    }

    public async Task<StartScanResponse> StartScanAsync(
        StartScanRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only request.Request is forwarded, and no other member of the outer request is read.
        // ConfigureAwait(false) is safe here because nothing after the await needs the caller's
        // context.
        var status = await _orchestrator.StartScanAsync(request.Request, cancellationToken)
            .ConfigureAwait(false);
        return new StartScanResponse(status);
    }

    public async Task<CancelScanResponse> CancelScanAsync(
        CancelScanRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cancel, pause and resume send only the job id, and whatever the orchestrator returns,
        // including for an unknown id, goes back unchanged.
        var result = await _orchestrator.CancelScanAsync(request.JobId, cancellationToken)
            .ConfigureAwait(false);
        return new CancelScanResponse(result);
    }

    public async Task<PauseScanResponse> PauseScanAsync(
        PauseScanRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var result = await _orchestrator.PauseAsync(request.JobId, cancellationToken)
            .ConfigureAwait(false);
        return new PauseScanResponse(result);
    }

    public async Task<ResumeScanResponse> ResumeScanAsync(
        ResumeScanRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var result = await _orchestrator.ResumeAsync(request.JobId, cancellationToken)
            .ConfigureAwait(false);
        return new ResumeScanResponse(result);
    }

    public async Task<GetScanStatusResponse> GetScanStatusAsync(
        GetScanStatusRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var status = await _orchestrator.GetStatusAsync(request.JobId, cancellationToken)
            .ConfigureAwait(false);
        return new GetScanStatusResponse(status);
    }
}
