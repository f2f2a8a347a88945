using LanteLin.Contracts;
using LanteLin.Core.Reports;

namespace LanteLin.Tests.Core.Reports;

public sealed class ReportRenderingTests : IDisposable
{
    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    [Theory]
    [InlineData(ReportFormat.Text, ".txt", "  Firewall: Off, \"public\"")]
    [InlineData(ReportFormat.Csv, ".csv", "Network,Firewall,\"Off, \"\"public\"\"\"")]
    [InlineData(ReportFormat.Html, ".html", "<td>Off, &quot;public&quot;</td>")]
    [InlineData(ReportFormat.Json, ".json", "\"Value\": \"Off, \\u0022public\\u0022\"")]
    public async Task Each_format_renders_the_snapshot(ReportFormat format, string extension, string expected)
    {
        var history = new ReportHistoryStore(Path.Combine(_dir.Path, "history.log"));
        var handler = new ReportCommandHandler(new FixedSnapshot(),
            new ReportScheduleStore(Path.Combine(_dir.Path, "schedule.json")), history);

        GenerateReportResponse r = await handler.GenerateAsync(new GenerateReportRequest(ReportKind.Security, format), CancellationToken.None);

        // The timestamp in the file name matches the snapshot's generated time, written as date
        // digits then time digits, followed by the format's extension.
        Assert.Equal("LanteLin-Security-20260102-030405" + extension, r.FileName);
        Assert.Contains(expected, r.Content);
        // Each generated report is listed in the history the Reports screen reads.
        Assert.Equal(r.FileName, Assert.Single(history.Read(10)).FilePath);
    }

    private sealed class FixedSnapshot : IReportSnapshotProvider
    {
        /// <summary>
        /// Ignores the requested time and always stamps the same instant, which keeps the file name
        /// predictable.
        /// </summary>
        public Task<ReportDto> BuildAsync(ReportKind kind, DateTimeOffset nowUtc, CancellationToken cancellationToken) =>
            Task.FromResult(new ReportDto(new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero), kind.ToString(), "Security report", "Pro", 80, "Good",
                new[] { new ReportSectionDto("Network", new[] { new ReportRowDto("Firewall", "Off, \"public\"") }) }));
    }
}
