/*
 * A request naming one action by its Id, answered only with a success flag.
 */
namespace LanteLin.Contracts;

public sealed record DismissActionRequest(string ActionId);

public sealed record DismissActionResponse(bool Success);
