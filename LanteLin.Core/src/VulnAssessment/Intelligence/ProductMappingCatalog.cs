using LanteLin.Core.VulnAssessment;

namespace LanteLin.Core.VulnAssessment.Intelligence;

/// <summary>
/// Deterministic rules mapping a free-text installed-software name to the advisory
/// feed's vendor/product identifiers. Unmapped software simply yields
/// no advisory-intel match — never a guessy one. The catalog is curated, longest
/// match first, and intentionally small (the high-value desktop applications).
/// </summary>
public sealed class ProductMappingCatalog(IEnumerable<(string NamePattern, ProductMapping Mapping)>? rules = null)
{
    // Longest pattern first so the most specific rule wins ("Google Chrome" beats "Chrome").
    private readonly (string Pattern, ProductMapping Mapping)[] _rules = (rules ?? DefaultRules())
        .OrderByDescending(r => r.NamePattern.Length).ToArray();

    /// <summary>
    /// The constructor falls back to DefaultRules() only when no rule list is passed; an empty list
    /// is kept as given, and Map then always returns null.
    /// </summary>
    public int Count => _rules.Length;

    /// <summary>Returns the feed identifiers for a software name, or null if unrecognised.</summary>
    public ProductMapping? Map(string softwareName)
    {
        // Map(InstalledSoftware?) funnels a null software or null name here, so both yield null
        // rather than throwing.
        if (string.IsNullOrWhiteSpace(softwareName)) return null;
        // Patterns are tried longest first, and OrderByDescending is stable, so patterns of equal
        // length keep their listed order. Matching is a case-insensitive substring test: "Mozilla
        // Firefox ESR" maps to mozilla/firefox, and "Java 8 Update 391" maps to oracle/jre.
        foreach (var (pattern, mapping) in _rules)
            if (softwareName.Contains(pattern, StringComparison.OrdinalIgnoreCase)) return mapping;
        return null;
    }

    public ProductMapping? Map(InstalledSoftware? software) => Map(software?.Name);

    /// <summary>The conservative built-in ruleset (vendor/product per the feed's vocabulary).</summary>
    public static IEnumerable<(string, ProductMapping)> DefaultRules() => new (string, ProductMapping)[]
    {
        ("Google Chrome", new ProductMapping("google", "chrome")),
        ("Microsoft Edge", new ProductMapping("microsoft", "edge")),
        ("Mozilla Firefox", new ProductMapping("mozilla", "firefox")),
        ("Adobe Acrobat Reader", new ProductMapping("adobe", "acrobat_reader_dc")),
        ("Adobe Reader", new ProductMapping("adobe", "acrobat_reader")),
        ("7-Zip", new ProductMapping("7-zip", "7-zip")),
        ("WinRAR", new ProductMapping("rarlab", "winrar")),
        ("VLC", new ProductMapping("videolan", "vlc_media_player")),
        ("Java", new ProductMapping("oracle", "jre")),
        ("Notepad++", new ProductMapping("notepad-plus-plus", "notepad-plus-plus")),
        ("Visual Studio Code", new ProductMapping("microsoft", "visual_studio_code")),
        ("Node.js", new ProductMapping("nodejs", "node.js")),
        ("Python", new ProductMapping("python", "python")),
        ("LibreOffice", new ProductMapping("libreoffice", "libreoffice")),
        ("Git", new ProductMapping("git-scm", "git")),
        ("Mozilla Thunderbird", new ProductMapping("mozilla", "thunderbird")),
        ("Microsoft Office", new ProductMapping("microsoft", "office")),
        ("Zoom", new ProductMapping("zoom", "zoom")),
        ("Wireshark", new ProductMapping("wireshark", "wireshark")),
        ("PuTTY", new ProductMapping("putty", "putty")),
        ("FileZilla", new ProductMapping("filezilla", "filezilla")),
        ("TeamViewer", new ProductMapping("teamviewer", "teamviewer")),
        ("OBS Studio", new ProductMapping("obsproject", "obs_studio")),
        ("GIMP", new ProductMapping("gimp", "gimp")),
        ("iTunes", new ProductMapping("apple", "itunes")),
    };
}
