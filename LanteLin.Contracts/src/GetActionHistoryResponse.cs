/*
 * Response record wrapping a read-only list of history items; record equality compares that list
 * by reference, not by its contents.
 */
namespace LanteLin.Contracts;

public sealed record GetActionHistoryResponse(
    IReadOnlyList<ActionHistoryItemDto> Items);
