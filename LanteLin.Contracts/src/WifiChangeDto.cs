/*
 * Describes one change to a network as three strings: type, SSID and detail.
 */
namespace LanteLin.Contracts;

public sealed record WifiChangeDto(
    string ChangeType,
    string Ssid,
    string Detail);
