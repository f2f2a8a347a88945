/*
 * Reports the outcome of recording a web override as one Success flag.
 */
namespace LanteLin.Contracts
{
    public sealed record RecordWebOverrideResponse(bool Success);
}
