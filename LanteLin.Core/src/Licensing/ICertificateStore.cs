namespace LanteLin.Core.Licensing;

/// <summary>
/// Holds the activation certificate document. Load returns null when nothing was ever stored.
/// </summary>
public interface ICertificateStore
{
    byte[]? Load();
    void Save(byte[] document);
    void Clear();
}
