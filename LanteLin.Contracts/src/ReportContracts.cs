using System;
using System.Collections.Generic;

namespace LanteLin.Contracts;

/// <summary>A titled section of a report, holding its rows.</summary>
public sealed record ReportSectionDto(string Title, IReadOnlyList<ReportRowDto> Rows);

/// <summary>A structured report ready for rendering.</summary>
public sealed record ReportDto(
    DateTimeOffset GeneratedUtc, string Kind, string Title, string Edition,
    int OverallScore, string OverallRating, IReadOnlyList<ReportSectionDto> Sections);

/// <summary>
/// Request: generate a report. <paramref name="Kind"/> selects the report;
/// <paramref name="Format"/> selects the output format.
/// </summary>
public sealed record GenerateReportRequest(ReportKind Kind, ReportFormat Format);

/// <summary>
/// Response: the rendered report content with a suggested file name, plus the
/// structured <c>ReportDto</c>.
/// </summary>
public sealed record GenerateReportResponse(string FileName, string Content, ReportDto Report);

/// <summary>
/// Persisted report schedule. When <paramref name="Enabled"/>, the report is
/// generated on the <paramref name="Frequency"/> at <paramref name="Hour"/>.
/// </summary>
public sealed record ReportScheduleDto(
    bool Enabled, ScheduleFrequency Frequency, ReportKind Kind,
    ReportFormat Format, int Hour);

/// <summary>Request: read the persisted schedule.</summary>
public sealed record GetReportScheduleRequest();

/// <summary>Response: the persisted schedule.</summary>
public sealed record GetReportScheduleResponse(ReportScheduleDto Schedule);

/// <summary>Request: save the schedule.</summary>
public sealed record SetReportScheduleRequest(ReportScheduleDto Schedule);

/// <summary>Response: the saved schedule.</summary>
public sealed record SetReportScheduleResponse(bool Success, ReportScheduleDto Schedule);
