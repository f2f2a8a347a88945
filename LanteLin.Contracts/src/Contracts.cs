// LanteLin 2.0 — shared transport contracts.
//
// These records are deliberately small, immutable DTOs.
namespace LanteLin.Contracts;

/// <summary>One exposure found for a monitored email in a known breach.</summary>
public sealed record BreachExposureDto(
    string BreachName,
    string BreachDate,
    string DataClasses,
    string Severity);

/// <summary>Request to check an email for breaches.</summary>
public sealed record CheckBreachRequest(string Email, bool ConsentGranted);

/// <summary>Result of a breach check, with an explicit error and status.</summary>
public sealed record CheckBreachResponse(
    bool Accepted,
    string Error,
    string Status,
    IReadOnlyList<BreachExposureDto> Exposures);

/// <summary>Request to securely erase a file.</summary>
public sealed record ShredFileRequest(string Path, int Passes = 1);

/// <summary>Result of a secure-wipe request.</summary>
public sealed record ShredFileResponse(string Outcome, string Path, string Message);
