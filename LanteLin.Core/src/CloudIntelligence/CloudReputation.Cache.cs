namespace LanteLin.Core.CloudIntelligence;
public sealed partial record CloudReputation
{
    /// <summary>True when the verdict was served from the local cache, which alone sets a cache age.</summary>
    public bool FromCache => CacheAge is not null;
}
