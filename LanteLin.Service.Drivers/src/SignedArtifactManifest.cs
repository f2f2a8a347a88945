/*
 * Fixed identity values for the bundled kernel driver, and the events that start a lifecycle
 * evaluation.
 */
namespace LanteLin.Service.Drivers
{
    // Bundled kernel driver identity.
    public static class KernelDriverIdentity
    {
        public const string ArtifactId = "LanteLin.Kernel";
        public const string PackVersion = "1.0";
        public const string ServiceName = "LanteLinKernel";
        public const string BinaryFileName = "LanteLin.Kernel.sys";
        public const string ApprovedSignerAuthority = "Microsoft Windows Hardware Compatibility Publisher";
        /// <summary>
        /// These three constants are compared against the service configuration read back from the
        /// service controller.
        /// </summary>
        public const uint ExpectedServiceType = 0x00000001; // SERVICE_KERNEL_DRIVER
        public const uint ExpectedStartType = 0x00000003; // SERVICE_DEMAND_START
        public const uint ExpectedErrorControl = 0x00000001; // SERVICE_ERROR_NORMAL
    }

    /// <summary>
    /// What caused a lifecycle evaluation to run.
    /// </summary>
    public enum LifecycleTrigger
    {
        ServiceStart,
        IntentChanged,
        EnvironmentChanged,
        PackageChanged,
        ExplicitRetry,
        /// <summary>The operator's START: the explicit retry that clears the breaker and hold.</summary>
        Start = ExplicitRetry,
        /// <summary>
        /// LiveIntentChanged is likewise the same value as IntentChanged.
        /// </summary>
        LiveIntentChanged = IntentChanged,
    }
}
