/*
 * Replies to a heartbeat with one boolean, Ok; equality is by value.
 */
namespace LanteLin.Contracts
{
    public sealed record ExtensionHeartbeatResponse(bool Ok);
}
