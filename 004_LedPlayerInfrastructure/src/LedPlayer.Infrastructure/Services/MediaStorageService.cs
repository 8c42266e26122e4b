using Microsoft.Extensions.Options;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Pozná, kam se fyzicky ukládají médiové soubory, normalizované verze a náhledy.
///
/// Pattern: store-on-disk + DB pointer.
/// DB sloupce MediaAsset.FilePath, NormalizedPath atd. odkazují na cesty relativní 
/// k těmto kořenům (např. "originals/abc123.mp4"). Tím je DB lehká.
/// </summary>
public class MediaStorageService
{
    public string MediaDir { get; }
    public string NormalizedDir { get; }
    public string ThumbnailDir { get; }
    public string FontDir { get; }

    public MediaStorageService(IOptions<StorageOptions> opt, PathResolver paths)
    {
        var o = opt.Value;
        MediaDir      = paths.Resolve(o.MediaDir);
        NormalizedDir = paths.Resolve(o.NormalizedDir);
        ThumbnailDir  = paths.Resolve(o.ThumbnailDir);
        FontDir       = paths.Resolve(o.FontDir);

        // Creating all four folders here means every path helper below points into an existing
        // folder. CreateDirectory does nothing when the folder is already there.
        Directory.CreateDirectory(MediaDir);
        Directory.CreateDirectory(NormalizedDir);
        Directory.CreateDirectory(ThumbnailDir);
        Directory.CreateDirectory(FontDir);
    }

    /// <summary>
    /// Vrátí plnou cestu k originálnímu souboru v media složce.
    /// Soubor je identifikován jménem (relativní).
    /// </summary>
    public string MediaPath(string fileName) => Path.Combine(MediaDir, fileName);
    /// <summary>
    /// Path.Combine returns fileName unchanged when it is rooted, so only relative names end up
    /// inside NormalizedDir. The same applies to the other helpers.
    /// </summary>
    public string NormalizedPath(string fileName) => Path.Combine(NormalizedDir, fileName);
    public string ThumbnailPath(string fileName) => Path.Combine(ThumbnailDir, fileName);
    public string FontPath(string fileName) => Path.Combine(FontDir, fileName);
}
