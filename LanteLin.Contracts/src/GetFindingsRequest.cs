namespace LanteLin.Contracts;

/// <summary>
/// No parameters.
/// </summary>
public sealed record GetFindingsRequest();
