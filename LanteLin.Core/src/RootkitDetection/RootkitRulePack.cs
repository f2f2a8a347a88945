using LanteLin.Contracts;
using LanteLin.Core.Detection;

namespace LanteLin.Core.RootkitDetection;

/// <summary>
/// The default rule pack for the rootkit-detection MVP. Cross-view discrepancies are
/// not content-hash based, so these are registered as rules directly rather than data-driven.
/// </summary>
public static class RootkitRulePack
{
    /// <param name="aliveConfirm">
    /// Active cross-view confirmation for the hidden-process critical rule: returns true when an
    /// evidence item names a numeric PID (e.g. "pid:1234" or "\Device\HarddiskVolume3\msf-shell.exe:pid:1234")
    /// AND PidProber.IsAlive confirms that PID is live and attached to the named image. Injected so the
    /// rule pack stays testable without importing PidProber into Core. Null disables confirmation.
    /// </param>
    public static IReadOnlyList<IDetectionRule> Rules(Func<EvidenceItem, bool>? aliveConfirm = null) => new IDetectionRule[]
    {
        new CrossViewDiscrepancyRule(
            ruleId: "rootkit.process.kernel-not-usermode",
            category: "Rootkit.HiddenProcess",
            severity: DetectionSeverity.Critical,
            confidence: DetectionConfidence.High,
            presentKind: "ProcessView.Kernel",
            missingKind: "ProcessView.Toolhelp",
            description: "the kernel's callback-tracked live process set includes this PID, it is still " +
                         "alive, but the user-mode process enumeration does not list it — a strong " +
                         "hidden-process indicator",
            confirm: aliveConfirm),

        // Same check but against the user-mode documented API (EnumProcesses) rather than the
        // kernel view: a lower-confidence signal that holds even without the driver loaded.
        new CrossViewDiscrepancyRule(
            ruleId: "rootkit.process.usermode-view-mismatch",
            category: "Rootkit.HiddenProcess",
            severity: DetectionSeverity.Warning,
            confidence: DetectionConfidence.Low,
            presentKind: "ProcessView.EnumProcesses",
            missingKind: "ProcessView.Toolhelp",
            description: "a documented process enumeration lists it but the Toolhelp snapshot does not",
            confirm: null),

        // MAY-BE-BENIGN: registered per-user service templates commonly appear here with no
        // corresponding SCM-visible instance; treat as an investigation lead, not proof.
        new CrossViewDiscrepancyRule(
            ruleId: "rootkit.service.registry-not-scm",
            category: "Rootkit.HiddenService",
            severity: DetectionSeverity.Warning,
            confidence: DetectionConfidence.Low,
            presentKind: "ServiceView.Registry",
            missingKind: "ServiceView.Scm",
            description: "registered in the registry but not enumerated by the Service Control Manager — a " +
                         "user-mode-only signal, commonly benign (e.g. per-user service templates); corroborate " +
                         "with a kernel view"),
    };
}
