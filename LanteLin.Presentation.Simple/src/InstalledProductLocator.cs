using System.Runtime.InteropServices;
using System.Text;

namespace LanteLin.Presentation.Simple;

/// <summary>
/// Registry-free read of the installed product's current product code
/// (<c>MsiEnumRelatedProductsW</c> enumerates products installed under a shared
/// <c>UpgradeCode</c>; index 0 is the installed one).
/// Returns <c>null</c> when no product with the UpgradeCode is installed or the call fails.
/// </summary>
internal static class InstalledProductLocator
{
    /// <summary>
    /// The W entry point is named exactly, with Unicode marshalling, so the strings passed are
    /// UTF-16.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint MsiEnumRelatedProductsW(
        string lpUpgradeCode, uint dwReserved, uint iProductIndex, StringBuilder lpProductBuf);

    public static string? FindByUpgradeCode(string upgradeCode)
    {
        // {GUID} is 38 chars + terminator.
        var buf = new StringBuilder(39);
        try
        {
            // Only a zero return (success) is used. A nonzero code, such as no more items when
            // nothing is installed, gives null. Only index 0 is queried.
            return MsiEnumRelatedProductsW(upgradeCode, 0, 0, buf) == 0
                ? buf.ToString()
                : null;
        }
        catch
        {
            return null;
        }
    }
}
