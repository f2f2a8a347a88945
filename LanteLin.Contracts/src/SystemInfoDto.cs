using System.Collections.Generic;

namespace LanteLin.Contracts;

/// <summary>
/// Documento de especificación técnica del hardware y la seguridad en reposo del equipo: la UI
/// presenta hardware, S.O. y antivirus instalado. Va como campos planos (no un arreglo de
/// hallazgos).
/// </summary>
public sealed record SystemInfoDto(
    string Cpu,
    int LogicalCores,
    long RamTotalMb,
    string Manufacturer,
    string Model,
    string BiosVersion,
    string OsCaption,
    string OsVersion,
    string SecureBoot,
    string Tpm,
    string BitLocker,
    IReadOnlyList<string> InstalledAntivirus);

/// <summary>
/// Carries no fields; sending it asks for the current system info snapshot.
/// </summary>
public sealed record GetSystemInfoRequest;

/// <summary>
/// Warming defaults to false; true means Info may still be incomplete while data is gathered.
/// </summary>
public sealed record GetSystemInfoResponse(SystemInfoDto Info, bool Warming = false);
