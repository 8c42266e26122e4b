namespace LedPlayer.Web.Services;

/// <summary>Version of this build (the assembly version), as peers and controllers see it.</summary>
public static class AppVersion
{
    public static string Current => typeof(AppVersion).Assembly.GetName().Version?.ToString() ?? "0";
}
