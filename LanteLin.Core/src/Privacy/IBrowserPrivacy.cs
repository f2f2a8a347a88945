using LanteLin.Contracts;

namespace LanteLin.Core.Privacy;

/// <summary>Reads the installed browsers' privacy-relevant data (sizes and settings, never contents).</summary>
public interface IBrowserPrivacyProvider
{
    IReadOnlyList<BrowserPrivacyDto> Audit();
}

/// <summary>Deletes the browser data kinds a confirmed request names.</summary>
public interface IBrowserCleaner
{
    CleanBrowserDataResponse Clean(CleanBrowserDataRequest request);
}
