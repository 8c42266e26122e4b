namespace LedPlayer.Web.Services;

/// <summary>Build-time feature switches.</summary>
public static class FeatureFlags
{
    /// <summary>Several displays (regions) addressed separately; off → everything targets the primary display.</summary>
    public static bool MultiRegion = true;
}
