/*
 * Turns one SimplePosture snapshot into the four home-screen cards: antivirus, firewall,
 * self-defence and definitions. Each builder maps SimpleEvidence to one of four state-kind strings
 * (Good, Warn, Checking, Unknown). That string then picks the headline, sub text, detail text and
 * any action key the card carries. Antivirus merges two evidence values with a worst-of rule, and
 * self-defence picks its action from the prefixes of the tamper finding ids. Definitions reads a
 * state string and a timestamp measured against a supplied clock, and nothing is cached between
 * Build calls.
 */
using LanteLin.Ipc.Client;

namespace LanteLin.Presentation.Simple;

/// <summary>
/// ActionKey and ActionText default to empty strings, and every card built without an action keeps
/// them empty. StateKind holds one of the four kind strings, so callers can branch on it without
/// parsing StateText.
/// </summary>
public sealed record HomeCard(
    string Key,
    string Title,
    string Glyph,
    string StateKind,
    string StateText,
    string SubText,
    string DetailText,
    string ActionKey = "",
    string ActionText = "");

public static class HomeCards
{
    /// <summary>
    /// Unknown and any unlisted enum value both fall to "Unknown". The builders and StateText below
    /// match on these exact strings, so renaming one here means changing every switch that tests
    /// it.
    /// </summary>
    public static string CardStateKind(SimpleEvidence evidence) => evidence switch
    {
        SimpleEvidence.Healthy => "Good",
        SimpleEvidence.Problem => "Warn",
        SimpleEvidence.Reaching => "Checking",
        _ => "Unknown",
    };

    /// <summary>
    /// Reads the wall clock once and passes it on; tests can call the other overload with a fixed
    /// time so the "updated N hour(s) ago" text is repeatable.
    /// </summary>
    public static IReadOnlyList<HomeCard> Build(SimplePosture p) =>
        Build(p, DateTimeOffset.UtcNow);

    /// <remarks>
    /// Card semantics (derived observations, never fabricated).
    /// Antivirus needs two proofs: real-time protection is running and the detection engine
    /// can produce results. If either one is a problem, the card needs attention. Firewall and
    /// Self-Defence are independent category statuses (derived observations, never fabricated).
    /// Definitions reports the verdict engine's freshness: fresh, outdated, or missing — and
    /// states plainly that protection continues with the current definitions.
    /// </remarks>
    public static IReadOnlyList<HomeCard> Build(SimplePosture p, DateTimeOffset nowUtc)
    {
        var av = Antivirus(p);
        var fw = Firewall(p);
        var sd = SelfDefence(p);
        var df = Definitions(p, nowUtc);
        // The list always holds exactly these four cards, in this order.
        return [av, fw, sd, df];
    }

    private static HomeCard Antivirus(SimplePosture p)
    {
        // Worst lets Problem win over everything else, so one failing proof is enough for Warn;
        // for example, Realtime Healthy with Capability Reaching gives Reaching, which shows as
        // Checking.
        var worst = Worst(p.Realtime, p.Capability);
        var kind = CardStateKind(worst);
        // In the Warn case a real-time problem decides the headline even when the engine is also
        // failing; only a Capability-only problem shows the engine text. This headline goes into
        // SubText.
        var state = kind switch
        {
            "Good" => "Real-time protection is running",
            "Warn" => p.Realtime == SimpleEvidence.Problem
                ? "Real-time protection is not running"
                : "The detection engine cannot produce results",
            "Checking" => "Reading protection state…",
            _ => "Not read yet",
        };
        // The longer explanation goes into DetailText. Checking and Unknown share the "not read
        // yet" wording here.
        var sub = kind == "Warn"
            ? (p.Realtime == SimpleEvidence.Problem
                ? "Real-time protection is not running, so new files are not being checked as they "
                  + "appear. Scanning still works on demand; use Check again once it is restored."
                : "The malware detection engine cannot produce results right now (engine unreachable, "
                  + "disabled, or its signature database is missing). Updating the virus definitions "
                  + "restores the missing-database case.")
            : kind == "Good"
                ? "Real-time monitoring and the detection engine are both observed working."
                : "The real-time protection and detection engine state has not been read yet.";
        // The update action is offered only when the warning comes from the engine alone. For
        // example, Realtime Healthy with Capability Problem gives true, while Realtime Problem
        // gives false whatever Capability is, because updating definitions does not restart
        // real-time protection.
        bool needsUpdate = kind == "Warn" && p.Realtime != SimpleEvidence.Problem;
        return new HomeCard(
            Key: "antivirus",
            Title: "Antivirus",
            Glyph: "\uE83D",
            StateKind: kind,
            StateText: StateText(kind),
            SubText: state,
            DetailText: sub,
            // The recovery action the service knows for this card — never one we invent.
            ActionKey: needsUpdate ? "update-definitions" : "",
            ActionText: needsUpdate ? "Update definitions" : "");
    }

    private static HomeCard Firewall(SimplePosture p)
    {
        // One evidence value drives the whole firewall card, and only Warn adds an action.
        var kind = CardStateKind(p.Firewall);
        return new HomeCard(
            Key: "firewall",
            Title: "Firewall",
            Glyph: "\uE785",
            StateKind: kind,
            StateText: StateText(kind),
            SubText: kind switch
            {
                "Good" => "Windows Firewall is active",
                "Warn" => "Windows Firewall needs attention",
                "Checking" => "Reading firewall state…",
                _ => "Not read yet",
            },
            DetailText: kind == "Warn"
                ? "Windows Firewall reported a weakened posture (a profile off or a risky "
                  + "configuration). Network protection on this PC is reduced until it is restored. "
                  + "The firewall is a Windows feature — turn it back on in Windows Security; Virus "
                  + "Guardia observes it and will show the recovery on the next check."
                : kind == "Good"
                    ? "The Windows Firewall posture is observed healthy across its profiles."
                    : "The Windows Firewall state has not been read yet.",
            // The only action offered opens Windows Security; the firewall is not changed here.
            ActionKey: kind == "Warn" ? "open-windows-firewall" : "",
            ActionText: kind == "Warn" ? "Open Windows Security" : "");
    }

    private static HomeCard SelfDefence(SimplePosture p)
    {
        // A card MAY act only when the service can prove resolving the finding can resolve
        // it. Tamper findings are recovered (or honestly named) per the service's own taxonomy,
        // which the UI receives as finding ids — never inferred from prose.
        var kind = CardStateKind(p.Tamper);
        // Every kind except Warn returns here without reading the finding lists and carries no
        // action.
        if (kind != "Warn")
        {
            var state = kind switch
            {
                "Good" => "Tamper protection posture is healthy",
                "Checking" => "Reading tamper posture…",
                _ => "Not read yet",
            };
            return new HomeCard(
                Key: "self-defence",
                Title: "Self-Defence",
                Glyph: "\uE72E",
                StateKind: kind,
                StateText: StateText(kind),
                SubText: state,
                DetailText: kind == "Good"
                    ? "LanteLin's own files and configuration show no tampering findings."
                    : "The self-defence audit has not been read yet.");
        }

        // Both checks use an ordinal prefix match on the ids, so case matters. One id list can set
        // both flags, or neither.
        bool hasAcl = p.TamperFindingIds.Any(id => id.StartsWith("acl-writable", StringComparison.Ordinal));
        bool hasDrift = p.TamperFindingIds.Any(id => id.StartsWith("drift", StringComparison.Ordinal));
        // Drift is checked first, so ids such as ["drift-x", "acl-writable-y"] produce the repair
        // action, and the detail adds a note that the permission finding may still need Fix now
        // afterwards.
        if (hasDrift)
        {
            var driftDetail = "The self-defence audit reported:" + Bullets(p.TamperFindings)
                + "\n\nA protected LanteLin file has changed outside an authorized update. "
                + "No permission change can undo a changed file — the supported remedy is a "
                + "Windows Installer repair, which re-lays the product's trusted files and "
                + "re-establishes the tamper baseline. If you did not expect this change, run a "
                + "Full scan first. Repair installation launches the Windows repair (administrator "
                + "approval required); the card turns green only after a fresh audit confirms recovery."
                + (hasAcl ? "\n\nA file-permission weakness was also found. The repair does not change "
                    + "permissions — if that finding remains afterwards, this card will offer Fix now "
                    + "for it." : "");
            // This is the only card that overrides StateText with its own wording instead of the
            // shared label.
            return new HomeCard(
                Key: "self-defence",
                Title: "Self-Defence",
                Glyph: "\uE72E",
                StateKind: kind,
                StateText: "Protection problem",
                SubText: "A protected file has changed",
                DetailText: driftDetail,
                ActionKey: "repair-install",
                ActionText: "Repair installation");
        }
        // A permission finding with no drift finding offers the "harden" action, which re-applies
        // file permissions.
        if (hasAcl)
        {
            return new HomeCard(
                Key: "self-defence",
                Title: "Self-Defence",
                Glyph: "\uE72E",
                StateKind: kind,
                StateText: StateText(kind),
                SubText: "Self-defence needs attention",
                DetailText: "The self-defence audit reported:" + Bullets(p.TamperFindings)
                    + "\n\nFix now re-applies LanteLin's protective file permissions. The card turns "
                    + "green only after a fresh audit confirms the weakness is gone — never merely "
                    + "because the repair command ran.",
                ActionKey: "harden",
                ActionText: "Fix now");
        }

        // Any other finding: there is no in-place repair. State the supported remedy plainly
        // (a Windows Installer repair) and offer that repair as the card's action.
        const string Detail =
            "This finding is not one LanteLin can repair in place. The supported reset is a "
            + "Windows Installer repair, which re-establishes the product's protected state. If the "
            + "finding persists after the repair and a restart, export diagnostics (Settings → "
            + "Support) and contact support.";
        // A Warn state with neither prefix lands here, including an empty id list. The card still
        // offers "repair-install", and Bullets supplies a placeholder line when no finding text
        // was sent.
        return new HomeCard(
            Key: "self-defence",
            Title: "Self-Defence",
            Glyph: "\uE72E",
            StateKind: kind,
            StateText: StateText(kind),
            SubText: "Self-defence needs attention",
            DetailText: "The self-defence audit reported:" + Bullets(p.TamperFindings)
                + "\n\n" + Detail,
            ActionKey: "repair-install",
            ActionText: "Repair installation");
    }

    /// <summary>
    /// While the engine state is still Reaching, the card shows Checking whatever DefinitionState
    /// says. A Capability of Problem or Unknown does not short-circuit, so the state string still
    /// decides the card.
    /// </summary>
    private static HomeCard Definitions(SimplePosture p, DateTimeOffset nowUtc)
    {
        // Managed content = the verdict engine's definition freshness. Antivirus protection
        // continues with the current definitions whatever this card reports — stated plainly,
        // calm and exact; out-of-date is a warning, not a claim that protection stopped.
        if (p.Capability == SimpleEvidence.Reaching)
            return new HomeCard(
                Key: "definitions",
                Title: "Definitions",
                Glyph: "\uE895",
                StateKind: "Checking",
                StateText: "Checking…",
                SubText: "Reading definition state…",
                DetailText: "The virus definition state is being read from the engine.");

        // Matching is exact and case-sensitive: any other string, including null, falls to the
        // Unknown card. Only Outdated and Missing offer "update-definitions".
        return p.DefinitionState switch
        {
            "Fresh" => new HomeCard(
                Key: "definitions",
                Title: "Definitions",
                Glyph: "\uE895",
                StateKind: "Good",
                StateText: "Up to date",
                SubText: Updated(p.DefinitionsUpdatedUtc, nowUtc),
                DetailText: "The virus definitions are current. LanteLin updates them "
                            + "automatically; you can also update on demand from the Home footer."),
            "Outdated" => new HomeCard(
                Key: "definitions",
                Title: "Definitions",
                Glyph: "\uE895",
                StateKind: "Warn",
                StateText: "Out of date",
                SubText: "Virus definitions are older than 7 days",
                DetailText: "Protection keeps running with the last valid virus definitions, but they "
                            + "are older than 7 days, so the newest threats may not be recognized yet. "
                            + "Update now downloads the current definitions; the card turns green only "
                            + "when the engine reports the fresh state.",
                ActionKey: "update-definitions",
                ActionText: "Update now"),
            "Missing" => new HomeCard(
                Key: "definitions",
                Title: "Definitions",
                Glyph: "\uE895",
                StateKind: "Warn",
                StateText: "Missing",
                SubText: "No virus definitions are installed",
                DetailText: "The engine has no signature database, so it cannot produce detection "
                            + "verdicts. Update now downloads the definitions; the card turns green "
                            + "only when the engine reports them present.",
                ActionKey: "update-definitions",
                ActionText: "Update now"),
            _ => new HomeCard(
                Key: "definitions",
                Title: "Definitions",
                Glyph: "\uE895",
                StateKind: "Unknown",
                StateText: "Not read yet",
                SubText: "Not read yet",
                DetailText: "The definition state could not be read. Use Check again once the "
                            + "service is reachable."),
        };
    }

    /// <summary>
    /// A null timestamp gives the generic "Updated recently". A timestamp later than nowUtc is
    /// clamped to zero age, so it reads as under an hour.
    /// </summary>
    private static string Updated(DateTimeOffset? updatedUtc, DateTimeOffset nowUtc)
    {
        if (!updatedUtc.HasValue) return "Updated recently";
        var age = nowUtc - updatedUtc.Value;
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;
        if (age.TotalHours < 1) return "Updated less than an hour ago";
        // The hour count is truncated, not rounded; for example, an age of 90 minutes gives
        // TotalHours 1.5, which prints "1 hour(s) ago". From 24 hours on the day form is used: 30
        // hours gives TotalDays 1.25, which prints "1 day(s) ago".
        if (age.TotalHours < 24) return $"Updated {Math.Max(1, (int)age.TotalHours)} hour(s) ago";
        return $"Updated {Math.Max(1, (int)age.TotalDays)} day(s) ago";
    }

    /// <summary>
    /// Each finding becomes its own line, made of a newline, two spaces and a bullet. An empty list
    /// gives one explanatory line, so the "audit reported:" prefix never ends bare.
    /// </summary>
    private static string Bullets(IReadOnlyList<string> items)
    {
        if (items.Count == 0) return "\n  • (the audit did not name the individual findings)";
        return string.Concat(items.Select(i => "\n  • " + i));
    }

    /// <summary>
    /// Maps a kind to the short headline label; unmatched kinds read "Not read yet", in the same
    /// way as CardStateKind's fallback.
    /// </summary>
    private static string StateText(string kind) => kind switch
    {
        "Good" => "Protected",
        "Warn" => "Needs attention",
        "Checking" => "Checking…",
        _ => "Not read yet",
    };

    /// <summary>
    /// The priority order is Problem, then Reaching, then Unknown, and Healthy comes back only when
    /// neither input matches any of those three. For example, (Unknown, Reaching) gives Reaching,
    /// and (Healthy, Unknown) gives Unknown.
    /// </summary>
    private static SimpleEvidence Worst(SimpleEvidence a, SimpleEvidence b)
    {
        if (a == SimpleEvidence.Problem || b == SimpleEvidence.Problem) return SimpleEvidence.Problem;
        if (a == SimpleEvidence.Reaching || b == SimpleEvidence.Reaching) return SimpleEvidence.Reaching;
        if (a == SimpleEvidence.Unknown || b == SimpleEvidence.Unknown) return SimpleEvidence.Unknown;
        return SimpleEvidence.Healthy;
    }
}
