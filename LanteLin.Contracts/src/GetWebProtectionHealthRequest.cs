/*
 * Carries no data, because asking for web protection health needs no parameters.
 */
namespace LanteLin.Contracts
{
    public sealed record GetWebProtectionHealthRequest;
}
