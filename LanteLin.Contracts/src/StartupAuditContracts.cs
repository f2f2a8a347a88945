/*
 * Records for listing startup entries: an empty request returns the entries and a Truncated flag.
 */
using System.Collections.Generic;

namespace LanteLin.Contracts;

/// <summary>One autorun/startup entry.</summary>
public sealed record StartupProgramDto(
    string Name,
    string Command,
    string Location,
    string Type);

/// <summary>
/// Has no fields, so every request is the same.
/// </summary>
public sealed record GetStartupProgramsRequest;

public sealed record GetStartupProgramsResponse(
    IReadOnlyList<StartupProgramDto> Programs,
    bool Truncated);
