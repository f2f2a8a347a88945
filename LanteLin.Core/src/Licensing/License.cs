using LanteLin.Contracts;

namespace LanteLin.Core.Licensing;

/// <summary>
/// El estado efectivo de la licencia del producto: la edición resuelta, el estado y, si lo hay, la fecha de
/// vencimiento. La lee el resto del core (p.ej. la app, para comprobar si un producto de pago puede operar) y no
/// conoce de dónde salió ni cómo se validó: eso lo resuelve un <see cref="ILicenseProvider"/>.
/// </summary>
public sealed record License(
    Edition Edition,
    LicenseStatus Status,
    DateTimeOffset? ExpiresAt = null,
    LicenseObservationState ObservationState = default);
