/*
 * Request and response records for listing, saving, deleting and generating named report packs.
 * Each pack groups several report kinds under one shared output format, and a pack is identified
 * by its Id string.
 */
#nullable enable
using System.Collections.Generic;

namespace LanteLin.Contracts;

public sealed record ReportPackDto(string Id, string Name, IReadOnlyList<ReportKind> Kinds, ReportFormat Format);

public sealed record GetReportPacksRequest();
public sealed record GetReportPacksResponse(IReadOnlyList<ReportPackDto> Packs);

public sealed record SaveReportPackRequest(ReportPackDto Pack);
/// <summary>
/// The saved pack comes back alongside the success flag.
/// </summary>
public sealed record SaveReportPackResponse(bool Success, ReportPackDto Pack);

public sealed record DeleteReportPackRequest(string Id);
public sealed record DeleteReportPackResponse(bool Success);

public sealed record GenerateReportPackRequest(string Id);
