/*
 * Serialises each exclusion change into one JSON line with the current UTC time and the given
 * action and rule, then appends it to a fixed file, creating the folder when needed. A one-slot
 * semaphore lets only one append run at a time on an instance.
 */
using System.Text.Json;
using LanteLin.Contracts;

namespace LanteLin.Core.Exclusions;

/// <summary>Appends one JSON line per exclusion change (time, action, rule) to the audit file.</summary>
public sealed class FileExclusionAudit : IExclusionAudit
{
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileExclusionAudit(string auditFile)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(auditFile);
        _path = Path.GetFullPath(auditFile);
    }

    public async Task AppendAsync(string action, ExclusionRule rule, CancellationToken cancellationToken)
    {
        // Built before waiting on the gate, so serialisation does not hold up other appends.
        var line = JsonSerializer.Serialize(new { AtUtc = DateTimeOffset.UtcNow, Action = action, Rule = rule }, IpcJson.Options);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            await File.AppendAllTextAsync(_path, line + Environment.NewLine, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
