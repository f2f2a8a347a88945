/*
 * Routes maintenance requests to a temp-file cleaner and a file finder, wrapping the synchronous
 * results in completed tasks. Cleaning requires a confirmed request, the finder operations only
 * scan, and the summary reuses the temp measurement.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Maintenance;

public sealed class MaintenanceCommandHandler : IMaintenanceCommandHandler
{
    private readonly TempCleaner _temp;
    private readonly MaintenanceFinder _finder;

    public MaintenanceCommandHandler(TempCleaner temp, MaintenanceFinder finder)
    {
        _temp = temp ?? throw new ArgumentNullException(nameof(temp));
        _finder = finder ?? throw new ArgumentNullException(nameof(finder));
    }

    public Task<MeasureTempCleanupResponse> MeasureTempAsync(MeasureTempCleanupRequest request, CancellationToken cancellationToken)
        => Task.FromResult(_temp.Measure());

    // Reclaim temp space only after explicit confirmation.
    public Task<CleanTempFilesResponse> CleanTempAsync(CleanTempFilesRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An unconfirmed request returns a response with false and zero counts, and Clean is never
        // called.
        if (!request.Confirmed)
            return Task.FromResult(new CleanTempFilesResponse(false, 0, 0, 0, "Cleanup not confirmed."));

        return Task.FromResult(_temp.Clean());
    }

    // Scan-only: big-file finder ranks by size. Never removes anything.
    public Task<FindLargeFilesResponse> FindLargeFilesAsync(FindLargeFilesRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The top count is passed through unchanged; the finder clamps it.
        return Task.FromResult(_finder.FindLargeFiles(request.Folder, request.Top, cancellationToken));
    }

    // Scan-only: duplicate detector confirmed by hash (no false positives). Never removes anything.
    public Task<FindDuplicateFilesResponse> FindDuplicatesAsync(FindDuplicateFilesRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Returns the finder's own task directly rather than wrapping a completed result.
        return _finder.FindDuplicatesAsync(request.Folder, cancellationToken);
    }

    public Task<GetMaintenanceSummaryResponse> GetSummaryAsync(GetMaintenanceSummaryRequest request, CancellationToken cancellationToken)
    {
        MeasureTempCleanupResponse combined = _temp.Measure();
        // Integer division truncates, so 3,000,000 bytes shows as 2 MB because 1,048,576 fits
        // twice, and anything under 1,048,576 bytes shows as ~0 MB.
        long mb = combined.BytesReclaimable / (1024 * 1024);
        var highlights = new List<string>
        {
            $"~{mb} MB reclaimable from temporary files across {combined.Locations.Count} location(s)."
        };
        return Task.FromResult(new GetMaintenanceSummaryResponse(combined.BytesReclaimable, combined.FileCount, highlights));
    }
}
