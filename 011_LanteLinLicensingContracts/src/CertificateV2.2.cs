namespace LanteLin.Licensing.Contracts;

/// <summary>
/// None is the zero default and has no text form, so it can never be formatted into a certificate.
/// </summary>
public enum ProductFamily
{
    None = 0,
    LanteLinEndpoint = 1,
    LanteLinServer = 2,
    LanteLinTensor = 3,
}

/// <summary>
/// None is the zero default and is rejected by the formatter.
/// </summary>
public enum CertificateEdition
{
    None = 0,
    HomeOffice = 1,
    Business = 2,
    Corporate = 3,
}
