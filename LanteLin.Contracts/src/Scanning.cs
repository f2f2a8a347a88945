namespace LanteLin.Contracts;
/// <summary>
/// JobId names the existing job to resume.
/// </summary>
public sealed record ResumeScanRequest(Guid JobId);
public sealed record ResumeScanResponse(bool Accepted);
public sealed record GetScanStatusRequest(Guid JobId);
public sealed record GetScanStatusResponse(ScanStatus Status);

/// <summary>
/// A completed scan run recorded in the scan history.
/// Counts are integers; start and completion times are
/// <see cref="DateTimeOffset"/> values.
/// </summary>
public sealed record ScanRunRecord(
    Guid JobId,
    ScanType Type,
    ScanState FinalState,
    int FilesScanned,
    int ThreatsFound,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    string Engine = "");

/// <summary>
/// MaxCount defaults to 200 when a caller omits it; the record itself neither rejects nor clamps
/// zero or negative values.
/// </summary>
public sealed record GetScanHistoryRequest(int MaxCount = 200);

public sealed record GetScanHistoryResponse(IReadOnlyList<ScanRunRecord> Runs);
