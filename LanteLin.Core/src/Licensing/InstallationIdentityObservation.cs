using LanteLin.Core.Licensing.V2;

namespace LanteLin.Core.Licensing;

/// <summary>PREP-09 composition: observes the per-install identity (PREP-01 seam) and maps the result into the
/// machine's state. An I/O or access failure yields the unavailable identity; a present id is established.</summary>
public static class InstallationIdentityObservation
{
    public static InstallationIdentity Observe(IInstallationIdProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        // Any other exception type propagates instead of becoming an unavailable identity.
        try
        {
            return InstallationIdentity.Established(provider.GetInstallationId());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The exception message becomes the reason carried by the unavailable identity.
            return InstallationIdentity.Unavailable(exception.Message);
        }
    }
}
