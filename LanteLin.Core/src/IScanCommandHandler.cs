/*
 * Declares the five scan commands the UI sends to Core (start, cancel, pause, resume and status)
 * as request/response pairs with a cancellation token, plus constant product strings.
 */
using LanteLin.Contracts;

namespace LanteLin.Core;

/// <summary>Strict start/cancel/pause/resume/status command boundary between UI and Core.</summary>
public interface IScanCommandHandler
{
    Task<StartScanResponse> StartScanAsync(StartScanRequest request, CancellationToken cancellationToken);
    Task<CancelScanResponse> CancelScanAsync(CancelScanRequest request, CancellationToken cancellationToken);
    Task<PauseScanResponse> PauseScanAsync(PauseScanRequest request, CancellationToken cancellationToken);
    Task<ResumeScanResponse> ResumeScanAsync(ResumeScanRequest request, CancellationToken cancellationToken);
    Task<GetScanStatusResponse> GetScanStatusAsync(GetScanStatusRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Being const, these values are copied into referencing assemblies at compile time, so a change
/// needs those assemblies rebuilt.
/// </summary>
public static class ProductInfo
{
    public const string Name = "LanteLin 2.0";
    public const string Milestone = "production runtime";
}
