/*
 * Response record pairing a read-only item list with a separately supplied Total, plus Source and
 * Note strings; Total is not computed from Items here.
 */
namespace LanteLin.Contracts;

public sealed record GetSoftwareInventoryResponse(
    IReadOnlyList<SoftwareItemDto> Items,
    int Total,
    string Source,
    string Note);
