/*
 * Record describing one software entry; its equality compares the Flags list by reference, so two
 * separate lists with the same strings are not equal.
 */
namespace LanteLin.Contracts;

public sealed record SoftwareItemDto(
    string Name,
    string Version,
    string Publisher,
    string Source,
    IReadOnlyList<string> Flags);
