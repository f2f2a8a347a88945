/*
 * Declares the maintenance commands of the control pipe. Each method takes a request record from
 * the contracts, a cancellation token, and returns its own response type. Temp cleanup comes as
 * two calls, one that measures and one that cleans, beside the two finders and the summary.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Maintenance;

/// <summary>Maintenance tools: temp cleanup (confirmed) and the read-only large-file and duplicate finders.</summary>
public interface IMaintenanceCommandHandler
{
    Task<MeasureTempCleanupResponse> MeasureTempAsync(MeasureTempCleanupRequest request, CancellationToken cancellationToken);
    Task<CleanTempFilesResponse> CleanTempAsync(CleanTempFilesRequest request, CancellationToken cancellationToken);
    Task<FindLargeFilesResponse> FindLargeFilesAsync(FindLargeFilesRequest request, CancellationToken cancellationToken);
    Task<FindDuplicateFilesResponse> FindDuplicatesAsync(FindDuplicateFilesRequest request, CancellationToken cancellationToken);
    Task<GetMaintenanceSummaryResponse> GetSummaryAsync(GetMaintenanceSummaryRequest request, CancellationToken cancellationToken);
}
