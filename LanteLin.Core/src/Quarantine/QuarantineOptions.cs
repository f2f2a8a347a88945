namespace LanteLin.Core.Quarantine;

/// <summary>
/// Runtime configuration for the quarantine layer.
/// </summary>
/// <param name="Root">Absolute vault root. In production this is <see cref="QuarantinePaths.ProductionRoot"/>.</param>
/// <param name="AutoQuarantine">
/// When true, malicious hits are quarantined automatically. Off by default.
/// </param>
public sealed record QuarantineOptions(string Root, bool AutoQuarantine = false);
