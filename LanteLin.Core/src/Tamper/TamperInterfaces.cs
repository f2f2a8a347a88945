using LanteLin.Contracts;

namespace LanteLin.Core.Tamper;

/// <summary>Supplies the protected assets to fingerprint.</summary>
public interface ITamperAssetProvider
{
    Task<IReadOnlyList<TamperAsset>> GetAssetsAsync(CancellationToken cancellationToken);
}

/// <summary>Fingerprints one asset; never throws.</summary>
public interface ITamperFingerprinter
{
    TamperAssetFingerprint Fingerprint(TamperAsset asset);
}

/// <summary>Checks whether non-administrators can write to a path (Windows: file ACLs).</summary>
public interface IAclInspector
{
    TamperAclStatus Inspect(string path);
}

/// <summary>Tightens or restores the ACL of a path (Windows: file ACLs).</summary>
public interface IAclHardener
{
    bool IsHardened(string path);
    TamperHardeningOutcome Harden(string path);
    TamperHardeningOutcome Relax(string path);
}

/// <summary>Append-only trail of hardening actions.</summary>
public interface ITamperHardeningAudit
{
    void Append(TamperHardeningAuditRecord record);
    IReadOnlyList<TamperHardeningAuditRecord> Read(int max);
}

/// <summary>Self-tamper detection.</summary>
public interface ITamperProtectionService
{
    TamperScanResult? LastResult { get; }
    Task<TamperScanResult> ScanAsync(CancellationToken cancellationToken);
}

/// <summary>Opt-in ACL hardening of LanteLin's own files.</summary>
public interface ITamperHardeningService
{
    Task<TamperHardeningResult> ApplyAsync(CancellationToken cancellationToken);
    Task<TamperHardeningResult> RelaxAsync(CancellationToken cancellationToken);
    TamperHardeningStatus GetStatus();
    IReadOnlyList<TamperHardeningAuditRecord> ReadAudit(int max);
}

/// <summary>The tamper status commands.</summary>
public interface ITamperProtectionCommandHandler
{
    Task<GetTamperStatusResponse> GetStatusAsync(GetTamperStatusRequest request, CancellationToken cancellationToken);
    Task<RescanTamperResponse> RescanAsync(RescanTamperRequest request, CancellationToken cancellationToken);
}

/// <summary>The self-defense hardening commands.</summary>
public interface ITamperHardeningCommandHandler
{
    Task<ApplySelfDefenseHardeningResponse> ApplyAsync(ApplySelfDefenseHardeningRequest request, CancellationToken cancellationToken);
    Task<RelaxSelfDefenseHardeningResponse> RelaxAsync(RelaxSelfDefenseHardeningRequest request, CancellationToken cancellationToken);
    Task<GetSelfDefenseHardeningStatusResponse> GetStatusAsync(GetSelfDefenseHardeningStatusRequest request, CancellationToken cancellationToken);
}
