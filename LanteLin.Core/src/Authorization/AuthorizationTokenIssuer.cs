/*
 * Issues single-use, short-lived tokens bound to a protected operation, target hash, caller and
 * credential generation. Issue stores an inactive entry and returns a random id, and Activate must
 * mark it active before Redeem can succeed. Redeem removes the token before checking any field, so
 * every attempt, successful or not, consumes it, and Validate consumes it the same way. All token
 * state lives in one dictionary guarded by a single lock.
 */
using System.Linq;
using System.Security.Cryptography;
using LanteLin.Cloud.Client;
using LanteLin.Contracts;
using LanteLin.Core.Security;

namespace LanteLin.Core.Authorization;

public sealed record AuthorizationTokenGrant(string TokenId, DateTimeOffset ExpiresUtc);

public sealed record AuthorizationRedemption(
    string CorrelationId,
    ProtectedOperationId OperationId,
    string TargetHash,
    string CallerIdentity,
    long CredentialGeneration,
    DateTimeOffset IssuedUtc,
    DateTimeOffset ExpiresUtc);

public sealed class AuthorizationTokenIssuer : IAuthorizationTokenIssuer
{
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(2);

    private sealed record Entry(
        ProtectedOperationId Op,
        string TargetHash,
        string Caller,
        long Generation,
        DateTimeOffset IssuedUtc,
        DateTimeOffset ExpiresUtc,
        bool Active,
        string? CorrelationId);

    private readonly TimeSpan _ttl;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _tokens = new(StringComparer.Ordinal);

    public AuthorizationTokenIssuer(TimeSpan? ttl = null, Func<DateTimeOffset>? now = null)
    {
        _ttl = ttl ?? DefaultTtl;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public AuthorizationTokenGrant Issue(ProtectedOperationId op, string targetHash, string callerIdentity, long credentialGeneration, string? correlationId = null)
    {
        // 32 random bytes give a 64-character uppercase hex id, looked up with ordinal comparison.
        var tokenId = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var issuedUtc = _now();
        var expiresUtc = issuedUtc + _ttl;

        lock (_gate)
        {
            // Expired entries are pruned only here, so unredeemed tokens linger until the next
            // Issue, Invalidate or InvalidateAll.
            PruneExpired();
            // Null target hash and caller are stored as empty strings, matching how Redeem
            // normalizes its arguments.
            _tokens[tokenId] = new Entry(op, targetHash ?? string.Empty, callerIdentity ?? string.Empty, credentialGeneration, issuedUtc, expiresUtc, Active: false, correlationId);
        }

        return new AuthorizationTokenGrant(tokenId, expiresUtc);
    }

    public bool Activate(string tokenId)
    {
        if (string.IsNullOrEmpty(tokenId)) return false;
        lock (_gate)
        {
            if (!_tokens.TryGetValue(tokenId, out var entry)) return false;
            // Activation checks neither expiry nor prior activation; an expired token can be
            // activated, but Redeem still rejects it.
            _tokens[tokenId] = entry with { Active = true };
            return true;
        }
    }

    public void Invalidate(string tokenId)
    {
        if (string.IsNullOrEmpty(tokenId)) return;
        lock (_gate) { _tokens.Remove(tokenId); }
    }

    public bool Validate(string tokenId, ProtectedOperationId op, string targetHash, string callerIdentity, long credentialGeneration)
    {
        // Because Redeem consumes the token, a successful Validate leaves nothing to redeem
        // afterwards.
        return Redeem(tokenId, op, targetHash, callerIdentity, credentialGeneration) is not null;
    }

    public AuthorizationRedemption? Redeem(string tokenId, ProtectedOperationId op, string targetHash, string callerIdentity, long credentialGeneration)
    {
        if (string.IsNullOrEmpty(tokenId)) return null;

        lock (_gate)
        {
            if (!_tokens.TryGetValue(tokenId, out var entry)) return null;

            // One-shot: single-use regardless of outcome.
            _tokens.Remove(tokenId);

            if (!entry.Active) return null;
            // A token is rejected from exactly ExpiresUtc on; with the default two-minute TTL, one
            // issued at 12:00:00 fails from 12:02:00.
            if (_now() >= entry.ExpiresUtc) return null;
            if (entry.Op != op) return null;
            // Target hashes must match exactly, including case, whereas callers compare
            // case-insensitively.
            if (!string.Equals(entry.TargetHash, targetHash ?? string.Empty, StringComparison.Ordinal)) return null;
            if (!string.Equals(entry.Caller, callerIdentity ?? string.Empty, StringComparison.OrdinalIgnoreCase)) return null;
            if (entry.Generation != credentialGeneration) return null;

            return new AuthorizationRedemption(entry.CorrelationId, entry.Op, entry.TargetHash, entry.Caller, entry.Generation, entry.IssuedUtc, entry.ExpiresUtc);
        }
    }

    public void InvalidateAll()
    {
        lock (_gate) { _tokens.Clear(); }
    }

    private void PruneExpired()
    {
        var now = _now();
        foreach (var key in _tokens.Where(kv => now >= kv.Value.ExpiresUtc).Select(kv => kv.Key).ToList())
        {
            _tokens.Remove(key);
        }
    }
}
