namespace LanteLin.Core.VulnAssessment;

/// <summary>Un programa instalado en el equipo (Apps y Características más los ejecutables web de Chrome/Edge).</summary>
public sealed record InstalledSoftware(string Name, string? Version = null, string? Publisher = null);

/// <summary>Un navegador detectado y su versión.</summary>
public sealed record BrowserInfo(string Name, string? Version = null);

/// <summary>
/// Un paquete instalado por un gestor de paquetes de desarrollo (npm, pip, NuGet global). Es una
/// superficie de ataque distinta de las apps de escritorio: un paquete malicioso o vulnerable en
/// una dependencia se cuela en proyectos sin que el usuario lo vea en la lista de programas.
/// </summary>
/// <param name="Ecosystem">npm, pypi o nuget. Coincide con el valor de ecosistema que usa el
/// resto del motor de CVEs y de la detección de brotes de paquetes envenenados.</param>
public sealed record InstalledPackage(string Name, string? Version = null, string? Ecosystem = null);

/// <summary>
/// Lo que hay instalado en el equipo. Es el "activo": ahora mismo el motor sabe poco de él,
/// y eso limita qué puede decir con ciertas banderas.
/// </summary>
public sealed record SystemInventory(
    string? OsCaption,
    string? OsVersion,
    int OsBuild,                                  // 0 = desconocido (no se ha detectado)
    IReadOnlyList<InstalledSoftware> Software,
    IReadOnlyList<BrowserInfo> Browsers,
    IReadOnlyList<string> InstalledUpdates,       // KB instalados
    IReadOnlyList<InstalledPackage> Packages)     // gestores de paquetes de desarrollo (npm, pip, NuGet…)
{
    /// <summary>
    /// Shared instance for "nothing detected": every list is empty rather than null, OsBuild is 0
    /// meaning unknown, and OS caption and version are null. Callers can iterate the lists without
    /// null checks. Because the arrays are empty and records compare by value, an inventory built
    /// with other empty lists is not equal to this one by reference-type list equality.
    /// </summary>
    public static SystemInventory Empty { get; } = new(null, null, 0,
        Array.Empty<InstalledSoftware>(), Array.Empty<BrowserInfo>(), Array.Empty<string>(),
        Array.Empty<InstalledPackage>());
}

/// <summary>
/// Foto del estado de configuración del propio equipo. Cada campo es independiente: el estado
/// 'no estimado' de uno NO implica que los demás lo estén, y null significa 'no sé'.
/// </summary>
public sealed record SecurityConfigSnapshot(
    bool? Smb1Enabled = null,
    bool? GuestAccountEnabled = null,
    bool? AutoRunEnabled = null,
    bool? RdpEnabled = null,
    bool? FirewallEnabled = null,
    bool? DefenderEnabled = null)
{
    /// <summary>
    /// Every field is null, meaning "don't know", not "disabled". Code checking a setting must
    /// treat null separately from false, so an unknown firewall state is never read as firewall
    /// off.
    /// </summary>
    public static SecurityConfigSnapshot Unknown { get; } = new();
}

/// <summary>Resultado de inventariar el sistema, con el estado en el que quedó.</summary>
public sealed record InventoryResult(
    SystemInventory Inventory,
    VulnProviderState State,
    string? Message = null);
