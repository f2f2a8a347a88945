/*
 * A generation-stamped grant, so that work started under an earlier grant can detect that it is
 * stale.
 */
namespace LanteLin.Service.Drivers
{
    public interface IKernelEvidenceAuthority
    {
        bool TryBegin(out long generation);
        bool IsCurrent(long generation);
        bool IsGranted { get; }
        long Generation { get; }
    }

    /// <summary>
    /// Adds the Grant and Revoke calls for the holder that controls the evidence grant.
    /// </summary>
    public interface IKernelEvidenceAuthorityControl : IKernelEvidenceAuthority
    {
        void Grant();
        void Revoke();
    }
}
