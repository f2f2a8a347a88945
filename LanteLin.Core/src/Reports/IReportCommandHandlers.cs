/*
 * Declares two control-pipe contracts. The first covers single reports: on-demand generation,
 * reading and setting the schedule, and reading past runs. The second covers saved packs of
 * several report kinds: generation, listing, saving and deletion. Every method takes a request
 * record and a cancellation token and returns its matching response asynchronously.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Reports;

/// <summary>Single reports: generate, schedule and history.</summary>
public interface IReportCommandHandler
{
    Task<GenerateReportResponse> GenerateAsync(GenerateReportRequest request, CancellationToken cancellationToken);
    Task<GetReportScheduleResponse> GetScheduleAsync(GetReportScheduleRequest request, CancellationToken cancellationToken);
    Task<SetReportScheduleResponse> SetScheduleAsync(SetReportScheduleRequest request, CancellationToken cancellationToken);
    Task<GetReportHistoryResponse> GetHistoryAsync(GetReportHistoryRequest request, CancellationToken cancellationToken);
}

/// <summary>Saved report packs: several report kinds combined into one export.</summary>
public interface IReportPackCommandHandler
{
    Task<GenerateReportPackResponse> GeneratePackAsync(GenerateReportPackRequest request, CancellationToken cancellationToken);
    Task<GetReportPacksResponse> GetPacksAsync(GetReportPacksRequest request, CancellationToken cancellationToken);
    Task<SaveReportPackResponse> SavePackAsync(SaveReportPackRequest request, CancellationToken cancellationToken);
    Task<DeleteReportPackResponse> DeletePackAsync(DeleteReportPackRequest request, CancellationToken cancellationToken);
}
