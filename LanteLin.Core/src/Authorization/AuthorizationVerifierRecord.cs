namespace LanteLin.Core.Authorization;

/// <summary>
/// One PERSISTED record of the single authorization credential (Req 4.1,
/// ADR-028, P9): an offline PBKDF2-SHA256 verifier persisted under
/// %ProgramData% with operator ACL. <see cref="Verifier"/> is
/// Base64(HMAC_over convention: PBKDF2_HmacSHA256(password, Salt,
/// Iterations, 32 bytes)) — a SALTED one-way KDF per the ADR-028
/// deviation (the common random-char-concat-SHA256 is brute-force
/// trivial; the salted PBKDF2 MAC over a fixed plaintext domain is the
/// adapted one-way construction that preserves the "hash can never
/// reveal the password" property). Nothing recoverable or plaintext is
/// ever persisted; a wrong candidate derives an unrelated key and the
/// constant-time comparison just returns false.
/// <para>
/// The challenge-response wire exchange is DEFERRED to the F007 helper
/// sequence (ADR-028): the persisted proof-of-knowledge for v1 default
/// <c>tlsTransportEncrypted=false</c> (resolved 2026-05-30) is the
/// local-only boundary — WM_QUERYENDSESSION originates from the WTS/ACL'd
/// service on the same box with authenticated PeerUid/PeerPid, so the
/// password never crosses a wire. Only 127.0.0.1:56731 is reachable; no
/// listener exists until P16. The persisted shape and the fail-CLOSED
/// contract are unchanged by that deferral.
/// </para>
/// </summary>
public sealed record AuthorizationVerifierRecord(
    int FormatVersion,
    string KdfAlgorithm,
    string Salt,
    int Iterations,
    string Verifier,
    long CredentialGeneration,
    DateTimeOffset CreatedUtc,
    DateTimeOffset ChangedUtc);
