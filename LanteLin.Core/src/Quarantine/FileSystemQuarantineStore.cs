namespace LanteLin.Core.Quarantine;

/// <summary>
/// The vault on disk: encrypted blobs live in <c>&lt;root&gt;\vault\&lt;id&gt;.vgq</c>. Ids are
/// checked with <see cref="QuarantineId.Validate"/> before a path is built from them.
/// </summary>
public sealed class FileSystemQuarantineStore : IQuarantineStore
{
    private readonly string _vault;

    public FileSystemQuarantineStore(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
            throw new ArgumentException("Quarantine root is required.", nameof(root));
        Root = Path.GetFullPath(root);
        _vault = Path.Combine(Root, "vault");
    }

    public string Root { get; }

    public void EnsureInitialized() => Directory.CreateDirectory(_vault);

    public string GetBlobPath(string id) => Path.Combine(_vault, QuarantineId.Validate(id, nameof(id)) + ".vgq");
}
