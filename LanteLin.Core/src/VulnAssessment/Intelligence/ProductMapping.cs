namespace LanteLin.Core.VulnAssessment.Intelligence;

/// <summary>The feed's vendor and product identifiers for one application (CPE vocabulary).</summary>
public sealed record ProductMapping(string Vendor, string Product);
