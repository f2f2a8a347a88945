using LanteLin.Contracts;

namespace LanteLin.Core.Scanning;

/// <summary>Runs scan jobs: start, cancel, pause, resume and status.</summary>
public interface IScanOrchestrator
{
    Task<Guid> StartScanAsync(ScanRequest request, CancellationToken cancellationToken);
    Task<bool> CancelScanAsync(Guid jobId, CancellationToken cancellationToken);
    Task<bool> PauseAsync(Guid jobId, CancellationToken cancellationToken);
    Task<bool> ResumeAsync(Guid jobId, CancellationToken cancellationToken);
    Task<ScanStatus> GetStatusAsync(Guid jobId, CancellationToken cancellationToken);
}

/// <summary>Lists the files a scan request covers.</summary>
public interface IScanTargetProvider
{
    IAsyncEnumerable<string> StreamTargetsAsync(ScanRequest request, CancellationToken cancellationToken);
    Task<IReadOnlyList<string>> GetTargetsAsync(ScanRequest request, CancellationToken cancellationToken);
}

/// <summary>Receives every scanned file's result.</summary>
public interface IScanResultSink
{
    void ReportFileScanned(ScanFileResult result);
}

/// <summary>Receives detected threats.</summary>
public interface IThreatSink
{
    void ReportThreat(ThreatRecord threat);
}

/// <summary>Receives findings that are surfaced for triage but not acted on.</summary>
public interface ISuspicionSink
{
    void ReportSuspicion(SuspicionRecord suspicion);
}

/// <summary>Receives scan progress.</summary>
public interface IScanProgressReporter
{
    void Report(ScanStatus status);
}

/// <summary>Acts on a detected threat (for example by quarantining it).</summary>
public interface IThreatHandler
{
    Task HandleThreatAsync(ThreatRecord threat, CancellationToken cancellationToken);
}

/// <summary>Scan history command of the control pipe.</summary>
public interface IScanHistoryCommandHandler
{
    Task<GetScanHistoryResponse> GetScanHistoryAsync(GetScanHistoryRequest request, CancellationToken cancellationToken);
}

/// <summary>ClamAV status and definition-update commands of the control pipe.</summary>
public interface IClamAvStatusCommandHandler
{
    Task<GetClamAvStatusResponse> GetStatusAsync(GetClamAvStatusRequest request, CancellationToken cancellationToken);
    Task<UpdateClamAvDefinitionsResponse> UpdateDefinitionsAsync(UpdateClamAvDefinitionsRequest request, CancellationToken cancellationToken);
}

/// <summary>Reports the state of the ClamAV daemon and its definitions.</summary>
public interface IClamAvStatusProvider
{
    Task<ClamAvStatusDto> GetAsync(CancellationToken cancellationToken);
}
