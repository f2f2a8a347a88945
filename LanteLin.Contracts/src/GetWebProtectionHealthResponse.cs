/*
 * Wraps a single WebProtectionHealthDto as the only member of the reply.
 */
namespace LanteLin.Contracts
{
    public sealed record GetWebProtectionHealthResponse(WebProtectionHealthDto Health);
}
