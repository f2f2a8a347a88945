using System;
using System.Collections.Generic;

namespace LanteLin.Contracts;

// Boundary shape of one supervised driver's status, computed only by IPdiagnosticsPublisher over verified
// lifecycle facts (security-model §3.11, threat-model T13/T14, boundary-contract §4).
//
// Each field is computed independently needing the others for shape, per security-model §1.2's explicit
// no-derivation-from-renderable-output rule:
//   - PackageState/ScmState/RuntimeState are the three orthogonal lifecycle dimensions (§1.5).
//   - ReasonCode/Cause/IdentityEstablished/CapabilityEstablished mirror §3.11's DriverStatus shape so
//     the two transports (live pipe here, signed ServiceSnapshot over the axis-1 channel) carry the same
//     information for the same driver.
//   - ActivationRequested/ActivationAuthorityOutcome are populated ONLY when a real grant raw is present
//     for this instance (§3.8). ActivationAuthorityOutcome reports the IAntivirusLeaseLifecycle verdict
//     byte-for-byte (security-model §3.16 wins-on-conflict, T31); factually the broker ran but did not
//     grant, so ActivationRequested alone remains true while the outcome reports the denial.
//   - EvidenceAuthorized is whether evidence appends are currently permitted (the Pending soft hold, §3.16).
//     Exactly one driver instance (the registered EvidenceFile sink) ever has this true at once.
//   - IsCurrent/Sequence expose the Pending/Expired supersession state (§1.8): a status report whose
//     Sequence no longer equals its instance's current sequence is presented as stale-but-provisional,
//     not as a firm verdict.
//   - DriverVersion/AbiVersion/SignerAuthority surface the verified package identity (security-model §3.18
//     lifecycle item 1) the firm verdict was established against.
//   - ConsecutiveFailures/Held surface the start-failure recovery state (security-model §3.18 lifecycle
//     item 7): Held=true means the failure threshold tripped and no further automatic recovery runs until
//     an operator acts.
//   - LastEvaluatedUtc timestamps this report's contribution per security-model §3.18.
public sealed record DriverStatusDto(
    string Driver,
    DriverPackageState PackageState,
    DriverScmState ScmState,
    DriverRuntimeState RuntimeState,
    string ReasonCode,
    string Cause,
    bool IdentityEstablished,
    bool CapabilityEstablished,
    bool ActivationRequested,
    string ActivationAuthorityOutcome,
    bool EvidenceAuthorized,
    bool IsCurrent,
    long Sequence,
    string DriverVersion,
    uint? AbiVersion,
    string SignerAuthority,
    int ConsecutiveFailures,
    bool Held,
    DateTimeOffset LastEvaluatedUtc,
    IReadOnlyList<DriverGateStepDto> GateSteps,
    DriverGateEvaluationState GateEvaluationState);
