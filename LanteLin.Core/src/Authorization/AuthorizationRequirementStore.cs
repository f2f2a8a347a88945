/*
 * Holds authorization requirements in a dictionary keyed by a random id, each expiring a fixed TTL
 * after creation. Create stamps the expiry and prunes before inserting. Get hides and removes an
 * expired entry when it is looked up, and Remove and InvalidateAll drop one or all entries. Every
 * dictionary access happens under the single lock object.
 */
using System.Security.Cryptography;
using LanteLin.Contracts;

namespace LanteLin.Core.Authorization;

/// Short-lived (default 5 min), in-process store of independent authorization
/// requirements. Expires on TTL, explicit removal, InvalidateAll (credential
/// CHANGED / ADMIN RESET — §5.4) or restart loss. Thread-safe via lock.
public sealed class AuthorizationRequirementStore : IAuthorizationRequirementStore
{
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Cap on entries kept after expired ones are pruned; any excess is evicted earliest-expiry
    /// first.
    /// </summary>
    private const int MaxTracked = 4096;

    private readonly TimeSpan _ttl;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private readonly Dictionary<string, AuthorizationRequirement> _items = new(StringComparer.Ordinal);

    public AuthorizationRequirementStore(TimeSpan? ttl = null, Func<DateTimeOffset>? now = null)
    {
        _ttl = ttl ?? DefaultTtl;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public AuthorizationRequirement Create(ProtectedOperationId op, string targetHash, string callerBinding, long credentialGeneration, string serviceInstanceId, string operationDescription)
    {
        // 24 random bytes give a 48-character uppercase hex id.
        var requirementId = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        var item = new AuthorizationRequirement(
            requirementId,
            op,
            targetHash ?? string.Empty,
            callerBinding ?? string.Empty,
            credentialGeneration,
            serviceInstanceId ?? string.Empty,
            operationDescription ?? string.Empty,
            _now() + _ttl);
        lock (_gate)
        {
            // Pruning runs only here, before the insert, so the dictionary can end up holding
            // MaxTracked plus one entry.
            Prune();
            _items[item.RequirementId] = item;
        }
        return item;
    }

    public AuthorizationRequirement? Get(string requirementId)
    {
        if (string.IsNullOrEmpty(requirementId))
        {
            return null;
        }
        lock (_gate)
        {
            if (!_items.TryGetValue(requirementId, out var item))
            {
                return null;
            }
            // Expiry is inclusive: an entry whose ExpiresUtc equals the current time is already
            // gone.
            if (_now() >= item.ExpiresUtc)
            {
                _items.Remove(requirementId);
                return null;
            }
            return item;
        }
    }

    public void Remove(string requirementId)
    {
        if (string.IsNullOrEmpty(requirementId))
        {
            return;
        }
        lock (_gate)
        {
            _items.Remove(requirementId);
        }
    }

    public void InvalidateAll()
    {
        lock (_gate)
        {
            _items.Clear();
        }
    }

    private void Prune()
    {
        var now = _now();
        foreach (var key in _items.Where(kv => now >= kv.Value.ExpiresUtc).Select(kv => kv.Key).ToList())
        {
            _items.Remove(key);
        }
        if (_items.Count > MaxTracked)
        {
            // Because the TTL is fixed, the earliest expiry is the oldest entry. For example, with
            // 4097 live entries, Take(1) evicts only the oldest.
            foreach (var key in _items.OrderBy(kv => kv.Value.ExpiresUtc).Take(_items.Count - MaxTracked).Select(kv => kv.Key).ToList())
            {
                _items.Remove(key);
            }
        }
    }
}
