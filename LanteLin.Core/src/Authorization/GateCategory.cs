namespace LanteLin.Core.Authorization;

/// <summary>The gate category of an IPC command (see <see cref="IpcCommandClassifier"/>).</summary>
public enum GateCategory
{
    PublicReadOnly,
    OrdinaryMutation,
    AuthorizationInfrastructure,
    UnsupportedOrReserved,
    AdministrativeMaintenance,
    ProtectedMutation,
}
