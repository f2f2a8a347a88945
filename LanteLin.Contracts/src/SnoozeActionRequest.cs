/*
 * Request record naming an action by string id, with an integer Hours value that nothing here
 * range-checks.
 */
namespace LanteLin.Contracts;

public sealed record SnoozeActionRequest(string ActionId, int Hours);
