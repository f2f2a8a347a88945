/*
 * Extends the shared product identity with a short name and upgrade code, both read-only.
 */
using LanteLin.Presentation.Shared;

namespace LanteLin.Presentation.Simple;

public interface ISimpleProduct : IProductIdentity
{
    string ShortName { get; }

    string UpgradeCode { get; }
}
