namespace LanteLin.Core.DataProtection;

/// <summary>Result of one shred request; the name is what the audit and the UI show.</summary>
public enum ShredOutcome
{
    Shredded,
    Refused,
    NotFound,
    Failed,
}
