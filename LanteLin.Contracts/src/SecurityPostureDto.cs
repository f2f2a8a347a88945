using System.Collections.Generic;

namespace LanteLin.Contracts;

/// <summary>
/// Estado de seguridad RESUELTO (marcas bueno/malo), complementario a SystemInfoDto que es dato
/// crudo.
/// </summary>
public sealed record PostureItemDto(string Area, string State, bool Ok, string? Detail);

/// <summary>
/// Items holds the individual good or bad checks behind Score and Rating.
/// </summary>
public sealed record SecurityPostureDto(int Score, string Rating, IReadOnlyList<PostureItemDto> Items);

public sealed record GetSecurityPostureRequest;

/// <summary>
/// Warming true means Posture may be partial because checks are still running.
/// </summary>
public sealed record GetSecurityPostureResponse(SecurityPostureDto Posture, bool Warming = false);
