/*
 * Carries no data; the record's type alone signals a heartbeat request.
 */
namespace LanteLin.Contracts
{
    public sealed record ExtensionHeartbeatRequest;
}
