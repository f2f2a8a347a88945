namespace LanteLin.Contracts;

// The marketing name for an edition (product-spec.md — § "Products and tiers"). This is the ONE mapping
// from the Edition tier enum to its user-visible name; every consumer — the GUI's profile, the EULA, about,
// the driver installer, the service's log lines — calls this rather than carrying its own literal. Two
// literals in two projects had already drifted once (NY-028, YV-032: "HomeOffice" where the product says
// "Home & Office"), which is exactly what one shared mapping prevents.
public static class EditionName
{
    /// <summary>
    /// Every named tier maps to exactly one display string. A value outside the listed members
    /// falls back to its enum name, so a newly added tier still renders, just without its display
    /// name, until a case is added here.
    /// </summary>
    public static string Of(Edition edition) => edition switch
    {
        Edition.HomeOffice => "LanteLin Home & Office",
        Edition.Business => "LanteLin Business",
        Edition.Corporate => "LanteLin Corporate",
        Edition.None => "No licensed edition",
        Edition.Antivirus => "LanteLin Antivirus",
        Edition.TotalSecurity => "LanteLin Total Security",
        Edition.BusinessSecurity => "LanteLin Business Security",
        _ => edition.ToString(),
    };
}
