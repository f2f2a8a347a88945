namespace LanteLin.Core.Startup;

/// <summary>Safe, side-effect-free assessment inputs for one autostart target (filled by a provider).</summary>
public sealed record StartupReputationSignals(
    bool Resolved,
    bool TargetExists,
    bool Signed,
    bool SignatureValid,
    string? Publisher,
    StartupPathCategory PathCategory)
{
    /// <summary>No target could be determined for this entry.</summary>
    public static readonly StartupReputationSignals Unresolved =
        new(Resolved: false, TargetExists: false, Signed: false, SignatureValid: false, Publisher: null, PathCategory: StartupPathCategory.Unknown);
}

/// <summary>The assessed reputation of one autostart entry, with a short explanation.</summary>
public sealed record StartupEntryReputation(
    AutostartEntry Entry,
    StartupReputation Reputation,
    IReadOnlyList<string> Reasons);

/// <summary>One reputation pass over all autostart entries.</summary>
public sealed record StartupReputationResult(
    IReadOnlyList<StartupEntryReputation> Entries,
    DateTimeOffset AssessedAtUtc);

/// <summary>
/// The explainable, deterministic scoring rules. Pure (no IO/registry). Rules, in order of precedence:
/// unresolvable → Unknown; target missing → Suspicious (orphaned autostart);
/// signed + valid + protected folder → Trusted; signed + valid but elsewhere
/// → Neutral; signed but chain invalid → Suspicious; unsigned + user-writable →
/// Suspicious; otherwise → Neutral.
/// </summary>
public static class StartupReputationEvaluator
{
    /// <summary>Every reputation result carries this caveat — never overclaim trust.</summary>
    public const string Caveat = "Heuristic assessment, not a guarantee.";

    /// <summary>
    /// The branches are mutually exclusive and checked in precedence order; every path assigns
    /// exactly one reputation. The reason list always ends with Caveat.
    /// </summary>
    public static StartupEntryReputation Evaluate(AutostartEntry entry, StartupReputationSignals signals)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(signals);

        var reasons = new List<string>();
        StartupReputation reputation;

        if (!signals.Resolved)
        {
            reputation = StartupReputation.Unknown;
            reasons.Add("Could not resolve the startup command to a program file.");
        }
        else if (!signals.TargetExists)
        {
            // A target that resolves but is absent is rated Suspicious whatever its signature
            // fields say, because the existence check comes first.
            reputation = StartupReputation.Suspicious;
            reasons.Add("The startup target program is missing (orphaned autostart entry).");
        }
        else if (signals.Signed && signals.SignatureValid)
        {
            // A null or whitespace publisher falls back to the generic wording, so no empty name
            // is shown.
            reasons.Add(string.IsNullOrWhiteSpace(signals.Publisher)
                ? "Digitally signed with a validated certificate chain."
                : $"Digitally signed by {signals.Publisher} (validated certificate chain).");

            // Only a valid signature combined with a SystemProtected or ProgramFiles location
            // reaches Trusted. No other branch can produce it.
            if (signals.PathCategory is StartupPathCategory.SystemProtected or StartupPathCategory.ProgramFiles)
            {
                reputation = StartupReputation.Trusted;
                reasons.Add(PathReason(signals.PathCategory));
            }
            else
            {
                reputation = StartupReputation.Neutral;
                // Both UserWritable and Other lead to Neutral here; only the explanation text
                // differs between them.
                reasons.Add(signals.PathCategory == StartupPathCategory.UserWritable
                    ? "Runs from a user-writable folder, so a valid signature alone does not make it trusted."
                    : "Not located in a protected system or Program Files folder.");
            }
        }
        else if (signals.Signed && !signals.SignatureValid)
        {
            // An invalid chain is Suspicious even in a protected folder; the location is still
            // added as a reason for context.
            reputation = StartupReputation.Suspicious;
            reasons.Add("A digital signature is present but its certificate chain could not be validated.");
            reasons.Add(PathReason(signals.PathCategory));
        }
        else
        {
            // Unsigned means Signed is false; the SignatureValid value is not consulted on this
            // path.
            reasons.Add("Not digitally signed.");
            if (signals.PathCategory == StartupPathCategory.UserWritable)
            {
                reputation = StartupReputation.Suspicious;
                reasons.Add("Runs from a user-writable folder (a common location for malicious autostarts).");
            }
            else
            {
                reputation = StartupReputation.Neutral;
                reasons.Add(PathReason(signals.PathCategory));
            }
        }

        reasons.Add(Caveat);
        return new StartupEntryReputation(entry, reputation, reasons);
    }

    /// <summary>
    /// Unknown and any unlisted category fall to the default text, so this method never throws for
    /// a new enum value.
    /// </summary>
    private static string PathReason(StartupPathCategory category) => category switch
    {
        StartupPathCategory.SystemProtected => "Located in a protected Windows system folder.",
        StartupPathCategory.ProgramFiles => "Located in Program Files.",
        StartupPathCategory.UserWritable => "Runs from a user-writable folder.",
        StartupPathCategory.Other => "Located outside the standard system and Program Files folders.",
        _ => "Program location could not be determined."
    };
}
