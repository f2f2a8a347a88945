using LanteLin.Contracts;

namespace LanteLin.Core.Authorization;

/// <summary>Pending "enter the password" requirements the gate hands to the caller.</summary>
public interface IAuthorizationRequirementStore
{
    AuthorizationRequirement Create(ProtectedOperationId op, string targetHash, string callerBinding, long credentialGeneration, string serviceInstanceId, string operationDescription);
    AuthorizationRequirement? Get(string requirementId);
    void Remove(string requirementId);
}
