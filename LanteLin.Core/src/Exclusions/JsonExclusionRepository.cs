/*
 * Keeps the exclusion rules as one JSON array in a single file. Every public call takes the same
 * one-slot semaphore, so the read-modify-write of an add or remove cannot interleave with another
 * call on this instance. Writes go to a sibling .tmp file, which is then moved over the store, so
 * a failed serialisation or write leaves the old file in place.
 */
using System.Text.Json;
using LanteLin.Contracts;

namespace LanteLin.Core.Exclusions;

/// <summary>
/// <see cref="IExclusionRepository"/> over one JSON file holding the rule list. A missing file is
/// an empty list; a corrupt one is an error, so a damaged store is never silently overwritten.
/// </summary>
public sealed class JsonExclusionRepository : IExclusionRepository
{
    private readonly string _path;
    /// <summary>
    /// Guards every file access. It is not reentrant, so the private helpers run only while it is
    /// held and must not wait on it themselves.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonExclusionRepository(string storeFile)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeFile);
        _path = Path.GetFullPath(storeFile);
    }

    public async Task<IReadOnlyList<ExclusionRule>> ListAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task AddAsync(ExclusionRule rule, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(rule);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Reading inside the lock keeps a concurrent add from being lost to a stale list.
            var rules = await ReadAsync(cancellationToken).ConfigureAwait(false);
            rules.Add(rule);
            await WriteAsync(rules, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> RemoveAsync(string id, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var rules = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // Removes every rule with that id, matched exactly and case-sensitively; the file is
            // rewritten only when something was removed.
            if (rules.RemoveAll(r => string.Equals(r.Id, id, StringComparison.Ordinal)) == 0)
                return false;
            await WriteAsync(rules, cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<ExclusionRule>> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
            return new List<ExclusionRule>();
        var json = await File.ReadAllTextAsync(_path, cancellationToken).ConfigureAwait(false);
        // A file holding JSON null gives an empty list; malformed JSON throws, and nothing is
        // written.
        return JsonSerializer.Deserialize<List<ExclusionRule>>(json, IpcJson.Options) ?? new List<ExclusionRule>();
    }

    private async Task WriteAsync(List<ExclusionRule> rules, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(_path + ".tmp", JsonSerializer.Serialize(rules, IpcJson.Options), cancellationToken).ConfigureAwait(false);
        File.Move(_path + ".tmp", _path, overwrite: true);
    }
}
