using LanteLin.Contracts;

namespace LanteLin.Core.Reports;

/// <summary>Gathers the data of one report kind at one moment.</summary>
public interface IReportSnapshotProvider
{
    Task<ReportDto> BuildAsync(ReportKind kind, DateTimeOffset nowUtc, CancellationToken cancellationToken);
}
