using LanteLin.Contracts;

namespace LanteLin.Core.Licensing;

/// <summary>The capability set of each edition, independent of the licence status.</summary>
public interface IEditionCatalog
{
    IReadOnlySet<FeatureId> FeaturesFor(Edition edition);
}
