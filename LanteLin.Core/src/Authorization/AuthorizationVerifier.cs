using LanteLin.Contracts;
using System.Security.Cryptography;
using System.Text;

namespace LanteLin.Core.Authorization;

/// <summary>
/// PBKDF2-HMAC-SHA256 verifier with authoritative service-side
/// set/remove/verify (INT4 constructor + VM command surface). Lives in
/// Core because EG-L4 forbids Adapters -> Core: EVERY durable path —
/// management (set/remove, outcome-reported), the F007 helper sequence
/// (verify) — calls this SAME API, so no caller can diverge (INT4).
/// Monitor-serialized; plaintext ±= exactly the credential bytes,
/// zeroed after each derivation. No recoverable password or plaintext
/// is ever stored (Req 4.1/P9); grant lifecycle is elsewhere.
/// </summary>
public sealed class AuthorizationVerifier : LanteLin.Contracts.IAuthorizationVerifier
{
    /// <summary>
    /// Only records with this format and the PBKDF2 name below count as KdfCompatible in GetInfo.
    /// </summary>
    public const int FormatV1 = 1;
    public const string Pbkdf2Sha256 = "PBKDF2-HMAC-SHA256";
    public const int SaltBytes = 32;
    public const int KeyBytes = 32;
    /// <summary>
    /// Always at or above MinimumIterations, so Math.Max in SetPassword keeps this value.
    /// </summary>
    public const int DefaultIterations = 600_000;

    // Verify MUST still authenticate an EXISTING record whose stored
    // self-describing iteration count was written below the hardening
    // floor (an older build) — otherwise raising the floor would lock
    // that operator out, an availability regression. set_password (the
    // only CREATE path) uses the floor, so no NEW record is born below
    // it. See P9/P15 hardening note.
    public const int MinimumIterations = 310_000;

    private readonly IAuthorizationStore _store;
    private readonly Func<DateTimeOffset> _nowUtc;
    private readonly object _gate = new();

    public AuthorizationVerifier(
        IAuthorizationStore store,
        Func<DateTimeOffset>? nowUtc = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// A record whose Verifier is empty is treated as unconfigured; RemovePassword writes exactly
    /// that shape so the generation survives removal.
    /// </summary>
    private static bool HasVerifier(AuthorizationVerifierRecord? r)
    {
        return r is not null && !string.IsNullOrEmpty(r.Verifier);
    }

    public bool IsConfigured
    {
        get { lock (_gate) { return HasVerifier(_store.Load()); } }
    }

    /// <summary>
    /// Grant-generation epoch: the CredentialGeneration of the at-or-last
    /// committed verifier record (0 = none), even when the verifier is
    /// configured or removed STATE is its absence. Outcome-independent by
    /// design — reading it never depends on or fails because a set/remove
    /// COMMIT failed, and every successful set/remove strictly advances
    /// it so a stale snapshot's match always goes false (INT4, F009).
    /// </summary>
    public long CredentialGeneration
    {
        // A removal record still carries the advanced generation, so this value does not fall back
        // to 0 after a password was once set.
        get { lock (_gate) { return _store.Load()?.CredentialGeneration ?? 0L; } }
    }

    /// <summary>
    /// Public projection of the current state (F008 informative status:
    /// presence / change recency / format metadata only). Returns null
    /// when no verifier record is present (never fails). Nothing in the
    /// returned value can disclose the password, a credential-derived
    /// hash, the salt, or the iteration count (P9, Req 4.1 — see
    /// <see cref="AuthorizationVerifierInfo"/>).
    /// </summary>
    public AuthorizationVerifierInfo? GetInfo()
    {
        lock (_gate)
        {
            AuthorizationVerifierRecord? rec = _store.Load();
            if (!HasVerifier(rec))
            {
                return null;
            }
            // Incompatible records are still reported, flagged false, rather than hidden.
            bool compatible =
                rec!.FormatVersion == FormatV1
                && string.Equals(
                    rec.KdfAlgorithm, Pbkdf2Sha256, StringComparison.Ordinal);
            return new AuthorizationVerifierInfo(
                rec.FormatVersion,
                rec.KdfAlgorithm,
                rec.CredentialGeneration,
                rec.CreatedUtc,
                rec.ChangedUtc,
                compatible);
        }
    }

    /// <summary>
    /// INT4 setter: set or change the single credential. A change MUST
    /// supply the current password as proof of knowledge (returns false
    /// with no change otherwise). Delivered as a normal consent profile
    /// change on the Service's single logical queue — never privileged
    /// start. Any storage failure returns FALSE rather than throwing: the
    /// caller's outcome report can only survive on this contract (the
    /// HR-1 durability patch). Returns false on a missing / wrong proof.
    /// </summary>
    public bool SetPassword(string newPassword, string? currentPassword)
    {
        if (string.IsNullOrEmpty(newPassword))
        {
            return false;
        }

        lock (_gate)
        {
            AuthorizationVerifierRecord? prev = _store.Load();
            // Once a password exists, a change needs the current one; with none configured any
            // currentPassword, even null, is ignored.
            if (HasVerifier(prev)
                && (currentPassword is null
                    || !VerifyAgainst(prev!, currentPassword)))
            {
                return false;
            }

            // A new salt on every set means changing to the same password still yields a different
            // Verifier.
            byte[] salt = RandomNumberGenerator.GetBytes(SaltBytes);
            // Fresh persisted records take the floor; legacy records
            // written below it still VERIFY with their stored iteration
            // count.
            int iterations = Math.Max(DefaultIterations, MinimumIterations);
            // Derivation runs before the try, so a failure here escapes without being turned into
            // false, and there is no key yet to zero.
            byte[] key = Derive(newPassword, salt, iterations);
            try
            {
                DateTimeOffset now = _nowUtc();
                var record = new AuthorizationVerifierRecord(
                    FormatVersion: FormatV1,
                    KdfAlgorithm: Pbkdf2Sha256,
                    Salt: Convert.ToBase64String(salt),
                    Iterations: iterations,
                    Verifier: Convert.ToBase64String(key),
                    CredentialGeneration:
                        (prev?.CredentialGeneration ?? 0L) + 1,
                    CreatedUtc: HasVerifier(prev) ? prev!.CreatedUtc : now,
                    ChangedUtc: now);
                _store.Save(record);
                return true;
            }
            catch (Exception ex) when (IsStorageFailure(ex))
            {
                // HR-1: never throw raw (the outcome report must survive);
                // a pre-commit failure persisted nothing, so the still-
                // consistent previous state is left in place.
                return false;
            }
            finally
            {
                // Zeroes the local key array; the Base64 string built from it is a separate copy
                // and stays in the record.
                CryptographicOperations.ZeroMemory(key);
            }
        }
    }

    private static bool IsStorageFailure(Exception ex)
        => ex is IOException or UnauthorizedAccessException
            or System.Security.SecurityException
            or NotSupportedException;

    /// <summary>
    /// INT4 remover: clear the credential. Removal BLOCKS the durable
    /// app-close grant like changing: callers short-circuit a live grant
    /// on ANY config change before reaching this.
    /// </summary>
    public bool RemovePassword()
    {
        lock (_gate)
        {
            // Loaded only for its generation and CreatedUtc; removal needs no proof of the current
            // password, unlike a change.
            AuthorizationVerifierRecord? prev = _store.Load();
            // Retire the live grant on EVERY removal (P9): the generation
            // always advances, even when no verifier was configured.
            DateTimeOffset now = _nowUtc();
            var record = new AuthorizationVerifierRecord(
                FormatVersion: FormatV1,
                KdfAlgorithm: Pbkdf2Sha256,
                Salt: string.Empty,
                Iterations: 0,
                Verifier: string.Empty,
                CredentialGeneration: (prev?.CredentialGeneration ?? 0L) + 1,
                CreatedUtc: prev?.CreatedUtc ?? now,
                ChangedUtc: now);
            try
            {
                _store.Save(record);
                return true;
            }
            catch (Exception ex) when (IsStorageFailure(ex))
            {
                // HR-1: outcome survivable; previous state untouched.
                return false;
            }
        }
    }

    /// <summary>
    /// Service-side verify, callable ONLY by the authenticated F007
    /// helper sequence after the local connection was validated
    /// (ADR-028: verification never runs inside the management listener
    /// or from a local client's self-assertion). A null or empty
    /// candidate SHORT-CIRCUITS to false WITHOUT attempting the PBKDF2
    /// derive — no legitimate password is empty, so this only removes a
    /// resource-waste path for the local-boundary flood.
    /// </summary>
    public bool Verify(string password)
    {
        // Also means an empty password can never match, matching SetPassword's refusal to store
        // one.
        if (string.IsNullOrEmpty(password))
        {
            return false;
        }
        lock (_gate)
        {
            AuthorizationVerifierRecord? rec = _store.Load();
            // Verifies with the record's own salt and iteration count, so records written with
            // older counts keep working.
            return HasVerifier(rec) && VerifyAgainst(rec!, password);
        }
    }

    private static bool VerifyAgainst(
        AuthorizationVerifierRecord record, string password)
    {
        if (string.IsNullOrEmpty(record.Verifier))
        {
            return false;
        }
        byte[] expected;
        try
        {
            // A corrupt Base64 verifier or salt counts as a wrong password rather than an
            // exception, so bad stored data fails closed.
            expected = Convert.FromBase64String(record.Verifier);
        }
        catch
        {
            return false;
        }
        byte[] salt;
        try
        {
            salt = Convert.FromBase64String(record.Salt);
        }
        catch
        {
            return false;
        }
        // Iterations of 0 or below would make Pbkdf2 throw; only removal writes 0, and that record
        // has an empty Verifier and already returned false above.
        byte[] actual = Derive(password, salt, record.Iterations);
        try
        {
            // FixedTimeEquals also returns false when lengths differ, so a verifier of unexpected
            // length cannot match.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(actual);
        }
    }

    private static byte[] Derive(
        string password, byte[] salt, int iterations)
    {
        // UTF-8 encoding makes the derived key independent of the platform code page; the bytes
        // are zeroed afterwards, though the source string itself cannot be cleared.
        byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
        try
        {
            byte[] key = Rfc2898DeriveBytes.Pbkdf2(
                passwordBytes,
                salt,
                iterations,
                HashAlgorithmName.SHA256,
                KeyBytes);
            return key;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }
}
