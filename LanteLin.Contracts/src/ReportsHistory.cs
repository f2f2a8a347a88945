/*
 * Request and response records for reading the list of generated reports and where each output
 * file was written.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace LanteLin.Contracts;

/// <summary>
/// Kind and Format are plain strings here, unlike the ReportKind and ReportFormat types used by
/// report packs.
/// </summary>
public sealed record ReportHistoryItemDto(DateTimeOffset GeneratedUtc, string Kind, string Format, string FilePath);
/// <summary>
/// Max is 50 when the caller leaves it out.
/// </summary>
public sealed record GetReportHistoryRequest(int Max = 50);
public sealed record GetReportHistoryResponse(IReadOnlyList<ReportHistoryItemDto> Items);
