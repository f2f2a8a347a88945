namespace LanteLin.Core.Maintenance;

/// <summary>The temporary-file folders the cleaner may measure and empty.</summary>
public interface ITempLocationProvider
{
    IEnumerable<string> TempRoots();
}
