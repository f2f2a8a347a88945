namespace LanteLin.Core.Licensing;

/// <summary>The persistent soft salt mixed into the installation identity.</summary>
public interface IInstallationSaltStore
{
    string GetOrCreateSalt();
}
