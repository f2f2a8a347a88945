using System.Text.Json;

namespace LanteLin.Core.Authorization;

/// <summary>
/// JSON-file <see cref="IAuthorizationStore"/>. Owns an ordinary file; the composition root injects
/// the path. The record carries no plaintext, only the verifier fields. A corrupt file simply yields
/// "not configured" (fail closed toward the un-configured state, never a crash).
/// </summary>
public sealed class JsonAuthorizationStore : IAuthorizationStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _path;
    private readonly object _gate = new();

    public JsonAuthorizationStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Path is required.", nameof(path));
        // Resolved once here so later relative-path lookups cannot change with the process's
        // current directory.
        _path = Path.GetFullPath(path);
    }

    public AuthorizationVerifierRecord? Load()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path)) return null;
                // A file holding only "null" deserializes to null and so also reads as not
                // configured.
                return JsonSerializer.Deserialize<AuthorizationVerifierRecord>(File.ReadAllText(_path), Json);
            }
            catch { return null; }
        }
    }

    public void Save(AuthorizationVerifierRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        lock (_gate)
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // Write-then-rename so a crash mid-write leaves the previous record intact rather than a
            // torn file. Unique suffix so concurrent processes never share a temp name.
            var json = JsonSerializer.Serialize(record, Json);
            // The temp file sits next to the target so the move stays on one volume.
            var tmp = _path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(tmp, json);
            // Replaces the target in a single move; on a failure the temp file may be left behind
            // and the exception reaches the caller.
            File.Move(tmp, _path, overwrite: true);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            // A delete that fails leaves the old record in place while the call still returns
            // normally.
            try { if (File.Exists(_path)) File.Delete(_path); }
            catch { /* best-effort */ }
        }
    }

    /// <summary>
    /// Empty when the last probe succeeded; otherwise why it did not.
    /// </summary>
    public string? LastProbeError { get; private set; }

    /// <summary>
    /// Write probe against the vault directory plus a read of the real record.
    /// <para>
    /// A sentinel file is written through the real filesystem path, so a denied write is reported as
    /// unhealthy. The sentinel is removed afterwards and the real record is never modified.
    /// </para>
    /// </summary>
    public bool ProbeHealthy()
    {
        lock (_gate)
        {
            try
            {
                var dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // A unique sentinel that is neither the verifier path nor the store's own temp
                // pattern, so probing cannot collide with a real save.
                var sentinel = _path + ".probe-" + Guid.NewGuid().ToString("N");
                try
                {
                    // An empty file is enough; only the permission to create one is being tested.
                    File.WriteAllBytes(sentinel, Array.Empty<byte>());
                }
                finally
                {
                    // Never leave probe debris behind, even when the write failed.
                    try { if (File.Exists(sentinel)) File.Delete(sentinel); }
                    catch { /* best-effort cleanup */ }
                }

                // A directory occupying the verifier path is a real fault and must not be reported healthy.
                if (Directory.Exists(_path))
                {
                    LastProbeError = "A folder exists where the password file should be: " + _path;
                    return false;
                }

                // A missing record counts as healthy, since it is the ordinary not-configured
                // state.
                if (!File.Exists(_path))
                {
                    LastProbeError = null;
                    return true;
                }
                var text = File.ReadAllText(_path);
                // Whitespace-only text passes, while Load would treat the same text as a parse
                // failure and return null.
                var healthy = string.IsNullOrWhiteSpace(text)
                    || JsonSerializer.Deserialize<AuthorizationVerifierRecord>(text, Json) is not null;
                LastProbeError = healthy ? null : "The password file could not be read: " + _path;
                return healthy;
            }
            catch (Exception e)
            {
                // Any exception, including a failed sentinel write or bad JSON, ends here and
                // reports unhealthy.
                LastProbeError = $"{e.GetType().Name}: {e.Message}";
                return false;
            }
        }
    }
}
