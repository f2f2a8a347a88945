/*
 * Keeps one JSON file per quarantine record, named from the validated id and written with the
 * shared IPC JSON options. Saves write a temp file and rename it over the record, one at a time
 * through a single-slot semaphore; reads and deletes do not take it. A missing, unreadable or
 * corrupt file reads as null, so GetAsync returns null and ListAsync leaves that record out.
 */
using System.Text.Json;
using LanteLin.Contracts;

namespace LanteLin.Core.Quarantine;

/// <summary>One JSON file per quarantine record: <c>&lt;metaDir&gt;\&lt;id&gt;.json</c>.</summary>
public sealed class JsonQuarantineMetadataStore : IQuarantineMetadataStore
{
    private readonly string _directory;
    /// <summary>
    /// Single slot: only one SaveAsync writes at a time within this instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonQuarantineMetadataStore(string metaDirectory)
    {
        if (string.IsNullOrWhiteSpace(metaDirectory))
            throw new ArgumentException("Metadata directory is required.", nameof(metaDirectory));
        _directory = Path.GetFullPath(metaDirectory);
        // Created up front, so ListAsync can enumerate and DeleteAsync can delete without checking
        // the folder first.
        Directory.CreateDirectory(_directory);
    }

    public async Task<IReadOnlyList<QuarantineItem>> ListAsync(CancellationToken cancellationToken)
    {
        var items = new List<QuarantineItem>();
        foreach (var file in Directory.EnumerateFiles(_directory, "*.json"))
        {
            // An unreadable or corrupt record is left out rather than failing the whole list.
            var item = await ReadAsync(file, cancellationToken).ConfigureAwait(false);
            if (item is not null)
                items.Add(item);
        }

        // Newest detection first.
        return items.OrderByDescending(i => i.DetectedAt).ToArray();
    }

    public Task<QuarantineItem?> GetAsync(string id, CancellationToken cancellationToken) =>
        ReadAsync(PathFor(id), cancellationToken);

    public async Task SaveAsync(QuarantineItem item, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);
        var path = PathFor(item.Id);
        // Acquired before the try, so a cancelled wait throws without reaching the Release in
        // finally.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(item, IpcJson.Options), cancellationToken).ConfigureAwait(false);
            // The rename replaces the old record, so a reader sees either the old or the new whole
            // file.
            File.Move(path + ".tmp", path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task DeleteAsync(string id, CancellationToken cancellationToken)
    {
        // Deleting an id with no record file does not throw.
        File.Delete(PathFor(id));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every id passes QuarantineId.Validate before it becomes part of a path.
    /// </summary>
    private string PathFor(string id) => Path.Combine(_directory, QuarantineId.Validate(id, nameof(id)) + ".json");

    private static async Task<QuarantineItem?> ReadAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            return JsonSerializer.Deserialize<QuarantineItem>(
                await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false), IpcJson.Options);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
