/*
 * Request record whose only field, Max, defaults to 100 when the caller omits it.
 */
namespace LanteLin.Contracts;

public sealed record GetActionHistoryRequest(int Max = 100);
