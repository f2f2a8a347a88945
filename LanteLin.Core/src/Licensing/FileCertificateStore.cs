namespace LanteLin.Core.Licensing;

/// <summary>Durable local persistence for the signed certificate document (PREP-08/09), so an activation survives
/// a restart without a remote call. The lock keeps concurrent saves from interleaving the temp-file handling.</summary>
public sealed class FileCertificateStore : ICertificateStore
{
    private readonly string _path;
    /// <summary>
    /// One lock per instance; two stores on the same path do not exclude each other.
    /// </summary>
    private readonly object _gate = new();

    public FileCertificateStore(string filePath)
    {
        _path = filePath ?? throw new ArgumentNullException(nameof(filePath));
    }

    public byte[]? Load()
    {
        lock (_gate)
        {
            // Null means no certificate is installed, distinct from an empty file, which returns
            // an empty array.
            return File.Exists(_path) ? File.ReadAllBytes(_path) : null;
        }
    }

    /// <summary>Atomic replace: write a temp file in the same directory, then move it into place so a crash mid-write
    /// never truncates the installed certificate.</summary>
    public void Save(byte[] document)
    {
        ArgumentNullException.ThrowIfNull(document);
        lock (_gate)
        {
            string? directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            // A unique suffix keeps concurrent processes from writing the same temp file; it sits
            // beside the target so the move is a rename on one volume.
            var temp = _path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(temp, document);
            // Overwrite replaces an existing certificate in one step; if the write above throws,
            // the old file stays intact.
            File.Move(temp, _path, overwrite: true);
        }
    }

    /// <summary>Deletes the installed certificate (PREP-09). I/O and access failures are swallowed.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            try
            {
                // Missing file is a no-op, so Clear can be called repeatedly.
                if (File.Exists(_path)) File.Delete(_path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
