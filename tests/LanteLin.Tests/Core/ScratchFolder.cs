/*
 * Gives each test a private folder with a random name under the system temp path. Its helper
 * writes a text file at a relative path, creating the parent folders first, and returns the full
 * path.
 */
namespace LanteLin.Tests.Core;

/// <summary>A fresh folder under the system temp path, removed on dispose.</summary>
internal sealed class ScratchFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lantelin-tests-" + Guid.NewGuid().ToString("N"));

    public ScratchFolder() => Directory.CreateDirectory(Path);

    public string File(string relative, string content)
    {
        string full = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, content);
        return full;
    }

    public void Dispose()
    {
        // Deletion errors are swallowed, so a file that is still in use does not fail the test at
        // cleanup.
        try { Directory.Delete(Path, recursive: true); } catch { }
    }
}
