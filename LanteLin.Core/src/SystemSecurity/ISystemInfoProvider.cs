using LanteLin.Contracts;

namespace LanteLin.Core.SystemSecurity;

/// <summary>
/// Abstraction over the native readout of the actual physical/virtual hardware strings. Enables clean
/// dependency injection and mock overrides inside the unit test project.
/// </summary>
public interface ISystemInfoProvider
{
    /// <summary>
    /// Returns the current machine configuration state read from the OS.
    /// When <see cref="IsWarm"/> is <c>false</c> the snapshot is still empty/cold — the caller
    /// should not cache it and should retry after <see cref="IsWarm"/> flips.
    /// </summary>
    SystemInfoDto Get();

    /// <summary>
    /// <c>true</c> once the provider has finished eagerly materialising its snapshot. Providers
    /// that capture state inline at construction are always warm; providers that read heavyweight
    /// OS probes on a worker thread report <c>false</c> until that probe lands. Defaults to <c>true</c>.
    /// </summary>
    bool IsWarm => true;
}
