/*
 * Sources for loading the signed artifact manifest, for querying and controlling a kernel service
 * through the service controller, and for verifying Authenticode.
 */
namespace LanteLin.Service.Drivers
{
    public interface ISignedArtifactManifestSource
    {
        ManifestLoadResult Load();
    }

    public interface IKernelServiceController
    {
        (KernelServiceConfig? config, DriverReasonCode reason) QueryConfig(string serviceName);
        (KernelServiceRunState state, DriverReasonCode reason) QueryState(string serviceName);
        /// <summary>
        /// Start and Stop wait at most the given timeout and report the result as a reason code.
        /// </summary>
        DriverReasonCode Start(string serviceName, TimeSpan timeout);
        DriverReasonCode Stop(string serviceName, TimeSpan timeout);
    }

    public interface IAuthenticodeVerifier
    {
        AuthenticodeResult Verify(string filePath);
    }
}
