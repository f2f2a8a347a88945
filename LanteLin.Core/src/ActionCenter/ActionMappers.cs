using LanteLin.Contracts;

namespace LanteLin.Core.ActionCenter;

/// <summary>
/// Pure converters from each source model into stable ActionItemDto records. Good findings don't
/// become actions (except the privacy and device-health summaries, which are summaries by design).
/// </summary>
public static class ActionMappers
{
    /// <summary>Each not-OK System Security Posture item → a "posture:{Area}" action.</summary>
    public static IReadOnlyList<ActionItemDto> FromPosture(SecurityPostureDto? posture)
    {
        // An empty list rather than null keeps the caller's AddRange simple when a source has no
        // data.
        var items = new List<ActionItemDto>();
        if (posture is null) return items;
        // Only items with Ok false become actions; every one is Medium regardless of area.
        foreach (var it in posture.Items.Where(i => !i.Ok))
            items.Add(new ActionItemDto("posture:" + it.Area, "System Security", "Medium",
                "Security posture: " + it.Area, it.Detail, "Review " + it.Area + "."));
        return items;
    }

    /// <summary>Each Fail/Warning baseline check → a "baseline:{Id}" action (Fail→High, Warning→Medium).</summary>
    public static IReadOnlyList<ActionItemDto> FromBaseline(SecurityBaselineDto? baseline)
    {
        var items = new List<ActionItemDto>();
        if (baseline is null) return items;
        foreach (var c in baseline.Checks)
        {
            // Result is matched case-sensitively, so "fail" or "Pass" produce nothing; only exact
            // "Fail" and "Warning" count.
            if (c.Result == "Fail")
                items.Add(new ActionItemDto("baseline:" + c.Id, "Baseline", "High", c.Title, c.Detail, c.Recommendation));
            else if (c.Result == "Warning")
                items.Add(new ActionItemDto("baseline:" + c.Id, "Baseline", "Medium", c.Title, c.Detail, c.Recommendation));
        }
        return items;
    }

    /// <summary>Each firewall recommendation → a "firewall:{Id}" action (severity kept, else Low).</summary>
    public static IReadOnlyList<ActionItemDto> FromFirewall(FirewallStatusDto? fw)
    {
        var items = new List<ActionItemDto>();
        if (fw is null) return items;
        foreach (var r in fw.Recommendations)
        {
            // A severity with rank zero or below, such as an unknown or null value, falls back to
            // "Low" so the item still passes the default threshold.
            var severity = Severity.Rank(r.Severity) > 0 ? r.Severity : "Low";
            items.Add(new ActionItemDto("firewall:" + r.Id, "Firewall", severity, r.Title, r.Detail, r.Title));
        }
        return items;
    }

    /// <summary>Each outdated-app finding → a "patch:{Name}" action (Outdated → Medium, BaselineStale → Low).</summary>
    public static IReadOnlyList<ActionItemDto> FromPatch(PatchStatusDto? patch)
    {
        var items = new List<ActionItemDto>();
        if (patch is null) return items;
        foreach (var f in patch.Findings)
        {
            // Any other status, including up-to-date apps, is skipped rather than shown.
            var severity = f.Status switch { "Outdated" => "Medium", "BaselineStale" => "Low", _ => null };
            if (severity is null) continue;
            var fix = f.RecommendedVersion is null ? "Update to the latest version." : "Update to " + f.RecommendedVersion + ".";
            items.Add(new ActionItemDto("patch:" + f.Name, "Updates", severity, "Update " + f.Name,
                "Installed " + f.InstalledVersion + (f.RecommendedVersion is null ? "" : ", recommended " + f.RecommendedVersion), fix));
        }
        return items;
    }

    /// <summary>A single summary action when the privacy score is below 85, else nothing.</summary>
    public static IReadOnlyList<ActionItemDto> FromPrivacy(PrivacyScoreDto? score)
    {
        // The threshold is exclusive: a score of exactly 85 produces no action.
        if (score is null || score.Score >= 85) return Array.Empty<ActionItemDto>();
        return new[] { new ActionItemDto("privacy:score", "Privacy", "Medium", "Improve browser privacy",
            string.Join(" ", score.Notes), "Review the Privacy tab.") };
    }

    /// <summary>A single summary action when the device health score is below 70, else nothing
    /// (High if below 40, Medium otherwise).</summary>
    public static IReadOnlyList<ActionItemDto> FromDeviceHealth(DeviceHealthDto? health)
    {
        // A score of 70 produces nothing; 69 gives Medium and 39 gives High.
        if (health is null || health.Score >= 70) return Array.Empty<ActionItemDto>();
        var severity = health.Score < 40 ? "High" : "Medium";
        return new[] { new ActionItemDto("devicehealth:score", "Device Health", severity, "Device health needs attention",
            string.Join(" ", health.Notes), "Review the Device Health tab.") };
    }
}
