using LanteLin.Contracts;
using LanteLin.Core.Reports;
using LanteLin.Core.Scheduling2;

namespace LanteLin.Service.Scheduling2;

/// <summary>
/// Runs a saved task in process: a Target that names a report kind ("Security", "Compliance" …)
/// exports that report as HTML, any other Target is a report pack id exported in the pack's own
/// format. The file lands in the reports folder under the renderer's file name.
/// </summary>
public sealed class ServiceScheduledTaskExecutor : IScheduledTaskExecutor
{
    private readonly ReportCommandHandler _reports;
    private readonly ReportPackCommandHandler _packs;
    private readonly string _reportsDir;

    public ServiceScheduledTaskExecutor(ReportCommandHandler reports, ReportPackCommandHandler packs, string reportsDir)
    {
        _reports = reports ?? throw new ArgumentNullException(nameof(reports));
        _packs = packs ?? throw new ArgumentNullException(nameof(packs));
        _reportsDir = reportsDir ?? throw new ArgumentNullException(nameof(reportsDir));
    }

    public async Task<(bool Success, string? Error)> RunAsync(ScheduledTaskDto task, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (string.IsNullOrWhiteSpace(task.Target)) return (false, "The task names no report or pack.");
        try
        {
            string fileName, content;
            if (Enum.TryParse<ReportKind>(task.Target, ignoreCase: true, out var kind) && Enum.IsDefined(kind))
            {
                var report = await _reports.GenerateAsync(new GenerateReportRequest(kind, ReportFormat.Html), cancellationToken).ConfigureAwait(false);
                (fileName, content) = (report.FileName, report.Content);
            }
            else
            {
                var pack = await _packs.GeneratePackAsync(new GenerateReportPackRequest(task.Target), cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(pack.Error)) return (false, pack.Error);
                (fileName, content) = (pack.FileName, pack.Content);
            }

            Directory.CreateDirectory(_reportsDir);
            await File.WriteAllTextAsync(Path.Combine(_reportsDir, Path.GetFileName(fileName)), content, cancellationToken).ConfigureAwait(false);
            return (true, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
