using System;
using System.Collections.Generic;

namespace LanteLin.Contracts;

/// <summary>
/// Reputación de UNA entrada de inicio automático.
/// </summary>
/// <param name="Source">Origen de la entrada.</param>
/// <param name="Location">Clave o carpeta concreta donde se halló.</param>
/// <param name="Name">Nombre del valor/archivo.</param>
/// <param name="Command">Comando/ruta capturado.</param>
/// <param name="Reputation">Veredicto de reputación.</param>
/// <param name="Reasons">Lista corta, legible, de por qué se juzgó así.</param>
public sealed record StartupEntryReputationDto(
    string Source,
    string Location,
    string Name,
    string Command,
    string Reputation,
    IReadOnlyList<string> Reasons);

/// <summary>
/// Pide el estudio de reputación de las entradas de arranque.
/// </summary>
public sealed record GetStartupReputationRequest(bool Refresh = true);

/// <summary>
/// Reply to GetStartupReputationRequest, with one StartupEntryReputationDto per startup entry and
/// the assessment time. Reputation is a plain string, so the tool and the service must agree on its
/// values.
/// </summary>
public sealed record GetStartupReputationResponse(
    IReadOnlyList<StartupEntryReputationDto> Entries,
    DateTimeOffset AssessedAtUtc);
