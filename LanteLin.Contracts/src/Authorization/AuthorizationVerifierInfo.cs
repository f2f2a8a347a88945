namespace LanteLin.Contracts;

/// <summary>
/// Public projection of the CURRENT authorization state — presence and
/// password-change recency ONLY. Nothing here (nor any returned value)
/// exposes <see cref="AuthorizationVerifierRecord.Verifier"/>,
/// <see cref="AuthorizationVerifierRecord.Salt"/>, iterations, a
/// plaintext password, or a cryptographic hash of it (P9, Req 4.1: no
/// recoverable password; P15: no credential-DERIVED value). The
/// generation and timestamps are monotonic change-recency metadata a
/// password cannot be recovered from — they are deliberately excluded
/// from the no-leak firewall (the presence bool, generation, and
/// <see cref="CreatedUtc"/>/<see cref="ChangedUtc"/> are allow-listed;
/// see AuthorizationAdapterFirewallTests).
/// </summary>
public sealed record AuthorizationVerifierInfo(
    int FormatVersion,
    string KdfAlgorithm,
    long CredentialGeneration,
    DateTimeOffset CreatedUtc,
    DateTimeOffset ChangedUtc,
    bool KdfCompatible);
