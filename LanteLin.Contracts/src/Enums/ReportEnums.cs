namespace LanteLin.Contracts;

/// <summary>Which report to generate.</summary>
public enum ReportKind
{
    Summary,
    Executive,
    Security,
    Compliance,
    Inventory,
    Baseline,
    Privacy,
    Scan,
    ScanIntelligence,
    Timeline,
    Remediation,
    Detection,
    ExploitProtection,
    BootTimeProtection,
    KernelEvidence,
    NetworkEvidence,
    NetworkIds,
    NetworkPrevention,
    CloudReputation,
    DarkWeb,
    Parental,
    Rootkit,
}

/// <summary>Report output format; any value other than Json, Csv or Html renders as plain text.</summary>
public enum ReportFormat
{
    Text,
    Html,
    Csv,
    Json,
}

/// <summary>How often a scheduled report or task repeats.</summary>
public enum ScheduleFrequency
{
    Daily,
    Weekly,
    Monthly,
}

/// <summary>What a scheduled task runs.</summary>
public enum ScheduledTaskType
{
    Scan,
    Protection,
    DailyProtectionScan,
}
