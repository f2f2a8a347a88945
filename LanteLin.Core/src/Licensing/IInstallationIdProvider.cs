namespace LanteLin.Core.Licensing;

/// <summary>
/// The per-installation identity a certificate is bound to. I/O and access failures mean the
/// identity is unavailable.
/// </summary>
public interface IInstallationIdProvider
{
    string GetInstallationId();
}
