/*
 * Response record that carries only a boolean Success flag.
 */
namespace LanteLin.Contracts;

public sealed record SnoozeActionResponse(bool Success);
