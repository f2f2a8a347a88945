using LanteLin.Contracts;

namespace LanteLin.Ipc.Client;

/// <summary>
/// The plain-language readiness summary a basic installation shows: one piece of evidence for
/// each checked area (service, real-time protection, capability, tamper, firewall,
/// mitigations), the definitions state, and the tamper findings and weak mitigations by name.
/// </summary>
public readonly record struct SimplePosture(
    SimpleEvidence Service,
    SimpleEvidence Realtime,
    SimpleEvidence Capability,
    SimpleEvidence Tamper,
    SimpleEvidence Firewall,
    SimpleEvidence Mitigations,
    int WeakMitigationCount,
    string DefinitionState,
    DateTimeOffset? DefinitionsUpdatedUtc,
    IReadOnlyList<string> TamperFindings,
    IReadOnlyList<string> WeakMitigationNames,
    IReadOnlyList<string> TamperFindingIds,
    // Set while the first capability evaluation is still pending.
    bool CapabilityInitializing = false,
    // Set while a definitions update is in progress.
    bool DefinitionsUpdating = false);
