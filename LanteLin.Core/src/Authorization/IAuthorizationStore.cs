namespace LanteLin.Core.Authorization;

/// <summary>
/// Atomic persisted-record storage for the authorization verifier (ADR-028),
/// parallel to ADR-005 atomic-write + the ADR timerstate.json torn-read
/// fail-closed. Abstracted so the verifier's set/remove/verify/generation
/// semantics are testable in-memory while the production adapter writes
/// %ProgramData%\LanteLin\Security\authstate.json (SECURITY_ROOT,
/// administrators/service/SYSTEM, OI|CI|SI).
/// </summary>
public interface IAuthorizationStore
{
    /// <summary>
    /// Returns null when nothing was ever stored; a returned record with an empty Verifier is the
    /// removed state, whose generation still counts.
    /// </summary>
    AuthorizationVerifierRecord? Load();
    /// <summary>
    /// Replaces the whole record; the verifier reports only IOException,
    /// UnauthorizedAccessException, SecurityException and NotSupportedException as failure, so
    /// other exceptions reach its callers.
    /// </summary>
    void Save(AuthorizationVerifierRecord record);
    void Clear();

    /// <summary>
    /// Persistence round-trip canary (HR-3): write and remove a sentinel the
    /// store's authoritative Load can read back, proving the durable layer
    /// works as a Load consumer actually reads it. The in-memory store is
    /// its own authority (always healthy); the production adapter isolates
    /// the FileStream path under test. Best-effort: failure is reported, never
    /// thrown — history must remain readable.
    /// </summary>
    bool ProbeHealthy() => true;
    /// <summary>
    /// Default means no probe error is known; an in-memory store never reports one.
    /// </summary>
    string? LastProbeError => null;
}
