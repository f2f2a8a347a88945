using LanteLin.Contracts;

namespace LanteLin.Core.Authorization;

/// <summary>The operations that need the settings password once it is configured.</summary>
public interface IProtectedOperationCatalogue
{
    bool IsProtected(ProtectedOperationId id);
    ProtectedOperationInfo? Get(ProtectedOperationId id);
}
