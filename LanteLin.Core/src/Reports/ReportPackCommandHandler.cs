/*
 * Stores named report packs through `ReportPackStore` and turns one pack into a single combined
 * report. For each report kind in the pack, the pack is generated by building a snapshot from the
 * provider and flattening its sections into one list. That list is rendered with the pack's own
 * format. The CRUD methods only forward to the store and report success. A missing pack comes back
 * as an error message instead of an exception.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Reports;

/// <summary>Manages report packs and concatenates a pack's sections into one report.</summary>
public sealed class ReportPackCommandHandler : IReportPackCommandHandler
{
    private readonly IReportSnapshotProvider _provider;
    private readonly ReportPackStore _store;
    private readonly Func<DateTimeOffset> _nowUtc;

    public ReportPackCommandHandler(IReportSnapshotProvider provider, ReportPackStore store, Func<DateTimeOffset>? nowUtc = null)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    public Task<GetReportPacksResponse> GetPacksAsync(GetReportPacksRequest request, CancellationToken cancellationToken)
        => Task.FromResult(new GetReportPacksResponse(_store.All()));

    public Task<SaveReportPackResponse> SavePackAsync(SaveReportPackRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.FromResult(new SaveReportPackResponse(true, _store.Save(request.Pack)));
    }

    public Task<DeleteReportPackResponse> DeletePackAsync(DeleteReportPackRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Deleting an id that does not exist still reports success, because the store simply
        // rewrites the list without it.
        _store.Delete(request.Id);
        return Task.FromResult(new DeleteReportPackResponse(true));
    }

    public async Task<GenerateReportPackResponse> GeneratePackAsync(GenerateReportPackRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var pack = _store.Get(request.Id);
        // Not found yields empty file name and content plus a message; callers must check the
        // third field rather than expect an exception.
        if (pack is null) return new GenerateReportPackResponse(string.Empty, string.Empty, $"Pack not found: {request.Id}");

        // One timestamp is shared by every kind's snapshot and by the combined report, so all
        // sections report the same generation time.
        var now = _nowUtc();
        var sections = new List<ReportSectionDto>();
        // Edition ends up as the last snapshot's value; it stays "Unknown" only when the pack has
        // no kinds.
        var edition = "Unknown";
        foreach (var kind in pack.Kinds)
        {
            var snap = await _provider.BuildAsync(kind, now, cancellationToken).ConfigureAwait(false);
            edition = snap.Edition;
            // Each kind contributes a header section with one row of title and "rating (score)",
            // followed by its own sections tagged with the kind; two kinds of two sections each
            // give six sections.
            sections.Add(new ReportSectionDto($"=== {kind} ===", new[] { new ReportRowDto(snap.Title, $"{snap.OverallRating} ({snap.OverallScore})") }));
            foreach (var s in snap.Sections) sections.Add(new ReportSectionDto($"[{kind}] {s.Title}", s.Rows));
        }
        // The combined report carries the constant values 0 and "Pack" where a single snapshot
        // would have its own values, since no score is aggregated across kinds.
        var combined = new ReportDto(now, "Pack", "LanteLin — Report Pack: " + pack.Name, edition, 0, "Pack", sections);
        var content = ReportRenderer.Render(combined, pack.Format);
        return new GenerateReportPackResponse(ReportRenderer.FileName(combined, pack.Format), content, null);
    }
}
