/*
 * Scores one file's evidence against a rule set. Evaluate walks each enabled rule and dispatches
 * its kind to a matching detector; each match becomes a signal carrying the rule's weight and a
 * detail string. The weights are then summed, and the sum and the signal count are mapped to a
 * confidence band. Detectors read only the path, the text content or the precomputed entropy from
 * the input, and ShannonEntropy is a separate helper for computing that entropy. Thresholds and
 * lists come from the configuration, falling back to Default when none is passed.
 */
namespace LanteLin.Engines.Heuristics;

/// <summary>
/// Pure static-heuristic core — the assessment step of a
/// detect → assess → respond pipeline. No I/O, no network, no
/// process handling: it only reports <i>which</i> known malware behaviours
/// match the supplied evidence and how strongly. Acting on a result —
/// surfacing, quarantining, killing a process — stays in the application
/// layer.
/// </summary>
public static class HeuristicEvaluator
{
    public static HeuristicScore Evaluate(
        HeuristicRuleSet ruleSet,
        HeuristicInput   input,
        HeuristicConfiguration? configuration = null)
    {
        ArgumentNullException.ThrowIfNull(ruleSet);
        ArgumentNullException.ThrowIfNull(input);
        // A null configuration means the shared Default thresholds apply.
        var config = configuration ?? HeuristicConfiguration.Default;

        var signals = new List<HeuristicSignal>();
        foreach (var rule in ruleSet.Rules)
        {
            if (!rule.Enabled) continue;

            // A null detail means no match, and kinds without a detector also yield null, so they
            // are silently skipped. Two enabled rules of the same kind each add their own signal
            // and weight.
            string? detail = Detect(rule.Kind, input, config);
            if (detail is not null)
                signals.Add(new HeuristicSignal(rule.Id, rule.Kind, rule.Weight, detail));
        }

        // Example: matched weights 30 and 25 give total 55 with two signals, which is Suspicious
        // under the defaults.
        int total = signals.Sum(s => s.Weight);
        return new HeuristicScore(total, Band(total, signals.Count, config), signals);
    }

    /// <summary>
    /// Shannon entropy in bits/byte over a buffer of any size. A single pass —
    /// the caller owns buffering, so this stays constant-memory.
    /// </summary>
    public static double ShannonEntropy(ReadOnlySpan<byte> data)
    {
        // Returning 0 for an empty buffer avoids dividing by a zero length.
        if (data.IsEmpty) return 0.0;

        // One counter per possible byte value, kept on the stack.
        Span<int> freq = stackalloc int[256];
        foreach (byte b in data) freq[b]++;

        double entropy = 0, total = data.Length;
        for (int i = 0; i < 256; i++)
        {
            if (freq[i] == 0) continue;
            // Example: bytes 0x00 and 0x01 once each give p = 0.5 twice, so entropy = 1 bit. A
            // buffer of one repeated byte gives 0, and all 256 values equally often give the 8.0
            // maximum.
            double p = freq[i] / total;
            entropy -= p * Math.Log2(p);
        }
        return entropy;
    }

    private static HeuristicConfidenceBand Band(int total, int signalCount,
        HeuristicConfiguration config)
    {
        // A zero or negative sum yields None even when signals matched.
        if (signalCount == 0 || total <= 0)
            return HeuristicConfidenceBand.None;

        // Example: a single weight-60 match reaches the score, but one signal is below the minimum
        // of 2, so it stays Low.
        if (total >= config.SuspiciousScore &&
            signalCount >= config.MinSignalsForSuspicious)
        {
            return HeuristicConfidenceBand.Suspicious;
        }

        return HeuristicConfidenceBand.Low;
    }

    // ── Signal detectors — each returns detail text when its behaviour matches.

    private static string? Detect(
        HeuristicSignalKind kind,
        HeuristicInput input,
        HeuristicConfiguration config) => kind switch
    {
        HeuristicSignalKind.DoubleExtension =>
            DoubleExtension(input.FilePath, config),
        HeuristicSignalKind.ExecutableInTempOrDownloads =>
            ExecutableInTempOrDownloads(input.FilePath, config),
        HeuristicSignalKind.SuspiciousStartupLocation =>
            SuspiciousStartupLocation(input.FilePath, config),
        HeuristicSignalKind.SuspiciousScriptKeyword =>
            SuspiciousScriptKeyword(input.TextContent, config),
        HeuristicSignalKind.HighEntropy =>
            HighEntropy(input.Entropy, config),
        _ => null
    };

    private static string? DoubleExtension(string? path, HeuristicConfiguration config)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        string name = Path.GetFileName(path);
        int last = name.LastIndexOf('.');
        // This rejects names with no dot and names whose only dot is leading, such as ".exe".
        if (last <= 0) return null;

        string ext = name[last..].ToLowerInvariant();
        // The list lookup is case-sensitive, which is why the extension is lowercased first.
        if (!config.ExecutableExtensions.Contains(ext)) return null;

        string stem = name[..last];
        int prev = stem.LastIndexOf('.');
        if (prev < 0) return null;
        // Example: "invoice.pdf.exe" gives ext ".exe", stem "invoice.pdf" and decoy ".pdf".
        string decoy = stem[prev..].ToLowerInvariant();
        if (!config.DecoyExtensions.Contains(decoy)) return null;

        return $"'{name}' uses decoy '{decoy}' before executable '{ext}'";
    }

    private static string? ExecutableInTempOrDownloads(string? path, HeuristicConfiguration config)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        string lower = path.ToLowerInvariant();
        string ext   = Path.GetExtension(lower);
        if (!config.ExecutableExtensions.Contains(ext)) return null;

        // Markers are tested in list order and the first hit wins, so a path under
        // appdata\local\temp reports "temp".
        string? marker = config.TempOrDownloadMarkers.FirstOrDefault(
            m => lower.Contains(m, StringComparison.Ordinal));
        return marker is null ? null : $"executable under '{marker.Trim('\\')}'";
    }

    private static string? SuspiciousStartupLocation(string? path, HeuristicConfiguration config)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        string lower = path.ToLowerInvariant();
        // Unlike the temp check, this check matches any file type.
        string? marker = config.StartupLocationMarkers.FirstOrDefault(
            m => lower.Contains(m, StringComparison.Ordinal));
        return marker is null ? null : $"path in startup location '{marker}'";
    }

    private static string? SuspiciousScriptKeyword(string? content, HeuristicConfiguration config)
    {
        if (string.IsNullOrEmpty(content)) return null;
        string lower = content.ToLowerInvariant();
        string? keyword = config.SuspiciousScriptKeywords.FirstOrDefault(
            k => lower.Contains(k, StringComparison.Ordinal));
        return keyword is null ? null : $"script keyword '{keyword}'";
    }

    private static string? HighEntropy(double? entropy, HeuristicConfiguration config) =>
        entropy is { } e && e >= config.HighEntropyThreshold
            ? $"entropy {e:0.00} ≥ {config.HighEntropyThreshold:0.00}"
            : null;
}
