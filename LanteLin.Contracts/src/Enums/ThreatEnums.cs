namespace LanteLin.Contracts;

/// <summary>Kind of threat an engine reports; None for a clean result.</summary>
public enum ThreatCategory
{
    None,
    Unknown,
    Malware,
    Trojan,
    Worm,
    Ransomware,
    Spyware,
    Adware,
    Pup,
    RiskTool,
}

/// <summary>Threat severity; the numbers rise with severity (notification floors compare them).</summary>
public enum ThreatSeverity
{
    Unknown,
    Medium,
    High,
    Critical,
}

/// <summary>How sure a detection rule or evidence source is.</summary>
public enum DetectionConfidence
{
    Low,
    Medium,
    High,
    Probable,
}

/// <summary>Severity of a detection finding.</summary>
public enum DetectionSeverity
{
    Low,
    Warning,
    Medium,
    High,
    Critical,
}
