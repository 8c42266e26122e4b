namespace LedPlayer.Infrastructure.Services;

using Microsoft.Extensions.Hosting;

/// <summary>
/// Vyřeší cestu z konfigurace (appsettings: relativní jako "App_Data\media")
/// na absolutní systémovou cestu. Relativní cesty se berou vůči KOŘENOVÉ
/// SLOŽCE REPOZITÁŘE — tj. proti místu, kde je solution (.slnx / .sln) —
/// takže všechny cesty začínají „App_Data\…" relativně ke složce s .slnx.
///
/// Pokud už je cesta absolutní (D:\…, \\server\share\…, C:\Program Files\…),
/// použije ji beze změny. Tím lze v instalaci override-nout přesnou cestu
/// bez nutnosti udržovat paralelní strukturu.
/// </summary>
public class PathResolver
{
    /// <summary>Kořen repa, kde leží .slnx (nebo .sln); případně contentRoot.</summary>
    public string RepoRoot { get; }

    public PathResolver(IHostEnvironment env)
    {
        // Falls back to ContentRootPath when neither it nor any parent holds a .sln or .slnx file.
        RepoRoot = FindRepoRoot(env.ContentRootPath) ?? env.ContentRootPath;
    }

    public string Resolve(string maybeRelative)
    {
        // Rozbalí proměnné prostředí v uživatelských cestách (%LOCALAPPDATA%).
        var expanded = Environment.ExpandEnvironmentVariables(maybeRelative);
        // Rooted paths, including ones that only become rooted after expansion such as
        // "%LOCALAPPDATA%\media", are returned without GetFullPath normalization.
        if (Path.IsPathRooted(expanded)) return expanded;
        return Path.GetFullPath(Path.Combine(RepoRoot, expanded));
    }

    private static string? FindRepoRoot(string startDir)
    {
        var dir = new DirectoryInfo(startDir);
        while (dir != null)
        {
            // Walks upward from startDir. The first folder holding either solution file wins, so
            // the nearest one is used.
            if (dir.GetFiles("*.slnx").Length > 0 || dir.GetFiles("*.sln").Length > 0)
                return dir.FullName;
            dir = dir.Parent;
        }
        return null;
    }
}
