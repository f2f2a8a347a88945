using System;
using System.Collections.Generic;

namespace LanteLin.Contracts
{
    // ── Shred audit history ─────────────────────────────────────────────────

    public sealed record ShredAuditItemDto(DateTimeOffset TimestampUtc, string Outcome, string Path);

    /// <summary>Request shred audit entries, capped at Max.</summary>
    public sealed record GetShredHistoryRequest(int Max = 100);

    /// <summary>
    /// Items holds the entries returned for a GetShredHistoryRequest; the record itself does not
    /// limit the count to Max.
    /// </summary>
    public sealed record GetShredHistoryResponse(IReadOnlyList<ShredAuditItemDto> Items);

    // ── Sensitive-file locator ──────────────────────────────────────────────

    /// <summary>A sensitive file and the category it matched.</summary>
    public sealed record SensitiveFileDto(string Path, string Category);

    /// <summary>Scan a folder for sensitive files.</summary>
    public sealed record ScanSensitiveFilesRequest(string Folder);

    /// <summary>
    /// Total and Truncated are carried alongside Files, so Files.Count is not assumed to equal
    /// Total.
    /// </summary>
    public sealed record ScanSensitiveFilesResponse(
        IReadOnlyList<SensitiveFileDto> Files,
        int Total,
        bool Truncated);
}
