using LanteLin.Contracts;

namespace LanteLin.Core.Startup;

/// <summary>Lists autostart entries from one or more persistence locations.</summary>
public interface IAutostartEnumerator
{
    Task<IReadOnlyList<AutostartEntry>> EnumerateAsync(CancellationToken cancellationToken);
}

/// <summary>Notifies when a persistence location may have changed.</summary>
public interface IStartupChangeWatcher
{
    void Start(Action onChanged);
    Task StopAsync();
}

/// <summary>Reads the safe reputation signals (signature, location) of one autostart target.</summary>
public interface IStartupReputationProvider
{
    StartupReputationSignals GetSignals(AutostartEntry entry);
}

/// <summary>Append-only trail of baseline changes.</summary>
public interface IStartupBaselineAudit
{
    void Append(StartupBaselineAuditRecord record);
    IReadOnlyList<StartupBaselineAuditRecord> Read(int max);
}

/// <summary>Autostart drift detection against a baseline.</summary>
public interface IStartupProtectionService
{
    StartupScanResult? LastResult { get; }
    Task<StartupScanResult> ScanAsync(CancellationToken cancellationToken);
    Task<StartupScanResult> AcceptCurrentAsBaselineAsync(CancellationToken cancellationToken);
    Task ResetBaselineAsync(CancellationToken cancellationToken);
    IReadOnlyList<StartupBaselineAuditRecord> ReadAudit(int max);
}

/// <summary>Reputation assessment of the autostart entries.</summary>
public interface IStartupReputationService
{
    Task<StartupReputationResult> AssessAsync(bool refresh, CancellationToken cancellationToken);
}

/// <summary>The startup-protection commands.</summary>
public interface IStartupProtectionCommandHandler
{
    Task<GetStartupProtectionStatusResponse> GetStatusAsync(GetStartupProtectionStatusRequest request, CancellationToken cancellationToken);
    Task<RescanStartupResponse> RescanAsync(RescanStartupRequest request, CancellationToken cancellationToken);
    Task<AcceptStartupBaselineResponse> AcceptBaselineAsync(AcceptStartupBaselineRequest request, CancellationToken cancellationToken);
    Task<ResetStartupBaselineResponse> ResetBaselineAsync(ResetStartupBaselineRequest request, CancellationToken cancellationToken);
    Task<GetStartupBaselineAuditResponse> GetAuditAsync(GetStartupBaselineAuditRequest request, CancellationToken cancellationToken);
    Task<GetStartupReputationResponse> GetReputationAsync(GetStartupReputationRequest request, CancellationToken cancellationToken);
}
