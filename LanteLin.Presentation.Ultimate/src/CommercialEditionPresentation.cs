using System.CodeDom.Compiler;
using Contracts=LanteLin.Contracts;

namespace LanteLin.Presentation.Ultimate
{
    /// <summary>
    /// Display names for each edition as the licensing server labels them.
    /// </summary>
    public static class CommercialEditionPresentation
    {
        /// <summary>Human-facing name for an edition, matching the commercial-license server.</summary>
        public static string Of(Contracts.Edition edition) => edition switch
        {
            Contracts.Edition.Ultimate => "Ultimate",
            Contracts.Edition.Business => "Business entitlement",
            Contracts.Edition.Enterprise => "Corporate entitlement",
            Contracts.Edition.None => "No licensed edition",
            _ => Contracts.EditionName.Of(edition),
        };
    }
    /// <summary>
    /// Single shared instance handed to the shell; the private constructor below keeps it the only
    /// one, so identity comparisons and static consumers all see the same values.
    /// </summary>
    public sealed class ProductIdentity : Simple.ISimpleProduct, Shared.IProductIdentity
    {
        public const string ProductNameConst = "LanteLin Ultimate";
        /// <summary>
        /// Must match the ID passed at startup so taskbar grouping and pinning stay with this
        /// edition rather than merging with another.
        /// </summary>
        public const string AppUserModelId = "SyraTo.LanteLin.Ultimate";
        /// <summary>
        /// The installer's upgrade family.
        /// </summary>
        public const string UpgradeCodeConst = "{77363615-CCD3-4835-B2F9-73E36220EBE7}";

        /// <summary>
        /// Lowercase machine key, distinct from the display and short names used in titles and
        /// labels.
        /// </summary>
        public string ProductId => "ultimate";
        public string DisplayName => ProductNameConst;
        public string ShortName => "Ultimate";
        public string UpgradeCode => UpgradeCodeConst;

        /// <summary>
        /// Private so Instance is the only way to obtain an identity.
        /// </summary>
        private ProductIdentity() { }
        public static ProductIdentity Instance { get; } = new ProductIdentity();
    }
}
