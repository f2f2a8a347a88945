namespace LanteLin.Core.Licensing;

/// <summary>The source of the effective <see cref="License"/>: its edition, status and expiry.</summary>
public interface ILicenseProvider
{
    License GetCurrentLicense();
}
