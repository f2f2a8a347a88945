namespace LanteLin.Core.Authorization;

/// <summary>Back-off for failed password attempts, kept per caller identity.</summary>
public interface IAuthorizationThrottle
{
    ThrottleDecision Check(string callerIdentity);
    void RecordFailure(string callerIdentity);
    void RecordSuccess(string callerIdentity);
    void ResetAll();
}
