using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LedPlayer.Infrastructure.Services;

public class FfmpegOptions
{
    public string FfmpegPath { get; set; } = "tools/ffmpeg/ffmpeg.exe";
    public string FfprobePath { get; set; } = "tools/ffmpeg/ffprobe.exe";
    public string WatermarkFontPath { get; set; } = @"C:\Windows\Fonts\arial.ttf";
}

public class StorageOptions
{
    public string MediaDir { get; set; } = "data/media";
    public string NormalizedDir { get; set; } = "data/normalized";
    public string ThumbnailDir { get; set; } = "data/thumbnails";
    public string FontDir { get; set; } = "data/fonts";
}

public record MediaProbeResult(
    int Width,
    int Height,
    double DurationSec,
    string? VideoCodec,
    bool HasAudio,
    bool IsImage
);

public class FfmpegService
{
    // Defensive round-up used in every normalize chain: force even pixel
    // dimensions so libx264 (4:2:0) never rejects odd widths/heights, which
    // are common in behind-glass segment slices or odd source pixel sizes.
    private const string EvenSnapFilter = "scale=trunc(iw/2)*2:trunc(ih/2)*2";

    private readonly string _ffmpegPath;
    private readonly string _ffprobePath;
    private readonly string? _watermarkFontPath;
    private readonly ILogger<FfmpegService> _log;

    public FfmpegService(IOptions<FfmpegOptions> opt, PathResolver paths, ILogger<FfmpegService> log)
    {
        // Tool paths are resolved once here, so changing the options later has no effect on this
        // instance.
        _ffmpegPath = paths.Resolve(opt.Value.FfmpegPath);
        _ffprobePath = paths.Resolve(opt.Value.FfprobePath);

        var wm = opt.Value.WatermarkFontPath;
        // A blank setting leaves no font, and any watermark request then throws. Rooted paths get
        // environment variables expanded; relative ones go through PathResolver.
        _watermarkFontPath = string.IsNullOrWhiteSpace(wm)
            ? null
            : Path.IsPathRooted(wm)
                ? Environment.ExpandEnvironmentVariables(wm)
                : paths.Resolve(wm);

        _log = log;
    }

    public async Task<MediaProbeResult> ProbeAsync(string filePath, CancellationToken ct = default)
    {
        var args =
            $"-v error -print_format json -show_format -show_streams \"{filePath}\"";
        // The exit code is checked before the JSON parse, so a failed probe never reaches
        // JsonDocument.Parse.
        var (stdout, _, code) = await RunAsync(_ffprobePath, args, ct);
        if (code != 0) throw new InvalidOperationException($"ffprobe failed (exit {code}) for {filePath}");

        using var doc = JsonDocument.Parse(stdout);
        var root = doc.RootElement;
        var streams = root.GetProperty("streams");

        JsonElement? videoStream = null;
        bool hasAudio = false;
        foreach (var s in streams.EnumerateArray())
        {
            var type = s.GetProperty("codec_type").GetString();
            // Only the first video stream is kept; any audio stream at all sets HasAudio.
            if (type == "video" && videoStream is null) videoStream = s;
            else if (type == "audio") hasAudio = true;
        }

        if (videoStream is null)
            throw new InvalidOperationException("No video/image stream found in file");

        var v = videoStream.Value;
        int width = v.GetProperty("width").GetInt32();
        int height = v.GetProperty("height").GetInt32();
        string? codec = v.TryGetProperty("codec_name", out var cn) ? cn.GetString() : null;

        double duration = 0;
        // A missing or unparsable duration leaves 0. ffprobe prints it with a dot, so it is parsed
        // with InvariantCulture.
        if (root.TryGetProperty("format", out var fmt) &&
            fmt.TryGetProperty("duration", out var d) &&
            double.TryParse(d.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            duration = parsed;
        }

        string[] imageCodecs = ["mjpeg", "png", "bmp", "gif", "webp"];
        // A still needs both an image codec and a duration under 0.1 s, so a timed mjpeg or gif
        // stays a video.
        bool isImage = codec is not null && imageCodecs.Contains(codec) && duration < 0.1;

        return new MediaProbeResult(width, height, duration, codec, hasAudio, isImage);
    }

    /// <summary>
    /// Normalize a video to a constant frame rate (H.264, CRF 18, no audio).
    /// Optionally fits to exact perimeter pixel dimensions (stretched to the
    /// target size) and burns the DEMO watermark — both for the
    /// Developer/"simulate LED board" playback mode.
    /// </summary>
    public async Task NormalizeVideoAsync(string input, string output, int targetFps, int? targetWidth = null, int? targetHeight = null, bool addDemoWatermark = false, CancellationToken ct = default)
    {
        // Without both target dims, only the even-size snap runs, so the video chain always has a
        // filter.
        var fit = targetWidth.HasValue && targetHeight.HasValue
            ? BuildFitFilter(targetWidth, targetHeight)
            : EvenSnapFilter;
        var filterChain = BuildFilterChain(fit, targetWidth, targetHeight, addDemoWatermark);
        string vf = filterChain is null ? "" : $"-vf \"{filterChain}\" ";
        var args =
            $"-y -i \"{input}\" {vf}-c:v libx264 -preset medium -crf 18 " +
            $"-threads {Math.Max(1, Environment.ProcessorCount / 2)} " +
            $"-pix_fmt yuv420p " +
            $"-r {targetFps} -g {targetFps * 2} -keyint_min {targetFps * 2} " +
            $"-an " +
            $"-movflags +faststart " +
            $"\"{output}\"";

        var (_, stderr, code) = await RunAsync(_ffmpegPath, args, ct);
        if (code != 0) throw new InvalidOperationException($"ffmpeg normalize failed (exit {code}): {stderr}");
    }

    /// <summary>
    /// Normalize a still image (image-only content has no fps — it's emitted
    /// as a single frame).
    /// </summary>
    public async Task NormalizeImageAsync(string input, string output, int? targetWidth = null, int? targetHeight = null, bool addDemoWatermark = false, CancellationToken ct = default)
    {
        // With no target dims and no watermark the chain is null and no -vf is passed.
        var filterChain = BuildFilterChain(BuildFitFilter(targetWidth, targetHeight), targetWidth, targetHeight, addDemoWatermark);
        string vf = filterChain is null ? "" : $"-vf \"{filterChain}\" ";
        var args =
            $"-y -i \"{input}\" {vf}-frames:v 1 " +
            $"\"{output}\"";

        var (_, stderr, code) = await RunAsync(_ffmpegPath, args, ct);
        if (code != 0) throw new InvalidOperationException($"ffmpeg image normalize failed (exit {code}): {stderr}");
    }

    /// <summary>
    /// Joins an optional fit filter with an optional diagonal "DEMO" watermark
    /// into a single comma-chained filter string (or null when neither applies).
    /// </summary>
    private string? BuildFilterChain(string? fit, int? watermarkWidth, int? watermarkHeight, bool addDemoWatermark)
    {
        var parts = new List<string>();
        if (fit is not null) parts.Add(fit);
        if (addDemoWatermark) parts.Add(BuildWatermarkChain(watermarkWidth, watermarkHeight));
        return parts.Count == 0 ? null : string.Join(",", parts);
    }

    /// <summary>
    /// Deliberately NO pad: the clip is stretched straight to the exact target
    /// dims. When its aspect already matches the perimeter's this is an
    /// undistorted fit (both axes scale by the same factor). Used instead of
    /// EvenSnapFilter, so it rounds the target dims up to even itself.
    /// </summary>
    private static string? BuildFitFilter(int? targetWidth, int? targetHeight)
    {
        if (targetWidth is null || targetHeight is null) return null;
        // Snap both dims up to even before stretching: libx264 rejects odd
        // widths/heights that arrive via scale=w:h.
        int w = targetWidth.Value + (targetWidth.Value & 1);
        int h = targetHeight.Value + (targetHeight.Value & 1);
        return $"scale=w={w}:h={h}";
    }

    /// <summary>
    /// Repeating, semi-transparent <c>DEMO</c> text burned over the
    /// whole frame — "simulate LED board" playback render smoke test only,
    /// NOT for customer use. Requires a real font file; throws (instead of
    /// silently emitting a command that would die with an opaque ffmpeg
    /// error) when none is configured or found.
    /// </summary>
    private string BuildWatermarkChain(int? targetWidth, int? targetHeight)
    {
        if (string.IsNullOrEmpty(_watermarkFontPath) || !File.Exists(_watermarkFontPath))
            throw new InvalidOperationException(
                "Demo watermark istendi ama font dosyası bulunamadı: " + _watermarkFontPath +
                ". appsettings içinde Ffmpeg:WatermarkFontPath ayarını kontrol edin.");

        // ffmpeg filter options are split on colons, so the drive colon is escaped. Example:
        // C:\Windows\Fonts\arial.ttf becomes C\:/Windows/Fonts/arial.ttf.
        string font = _watermarkFontPath.Replace('\\', '/').Replace(":", "\\:");
        // How many times the "DEMO" stamp repeats along the frame's width; fewer
        // repeats on a narrower panel so each one stays legible instead of
        // shrinking into noise.
        int w = targetWidth is > 0 ? targetWidth.Value : 1920;
        int h = targetHeight is > 0 ? targetHeight.Value : 1080;
        double aspect = (double)w / h;
        // Examples: 1920×1080 (aspect 1.78) gives 1 tile; 384×96 (aspect 4.0) gives round(1.82) =
        // 2 tiles at the 0.45 font scale.
        int tileCount = Math.Max(1, (int)Math.Round(aspect / 2.2));
        // Very wide, low displays (aspect 4:1 and up) get a bigger per-tile
        // height ratio so the watermark stays legible; other ratios keep the
        // default smaller size. Formatted with InvariantCulture so a culture
        // using a decimal comma cannot corrupt the ffmpeg filter expression.
        double fontScale = aspect >= 4.0 ? 0.45 : 0.35;
        var inv = CultureInfo.InvariantCulture;
        var segments = Enumerable.Range(0, tileCount).Select(i =>
        {
            // Tile centres sit at equal fractions of the width, e.g. 0.25 and 0.75 for two tiles.
            double xFrac = (i + 0.5) / tileCount;
            return $"drawtext=fontfile='{font}':text='DEMO':" +
                   $"fontcolor=white@0.32:" +
                   $"fontsize=h*{fontScale.ToString(inv)}:" +
                   $"borderw=2:bordercolor=black@0.4:" +
                   $"x=(w*{xFrac.ToString(inv)})-(text_w/2):y=(h-text_h)/2";
        });
        return string.Join(",", segments);
    }

    public async Task GenerateThumbnailAsync(string input, string output, double atSeconds = 0.5, int maxWidth = 320, CancellationToken ct = default)
    {
        // Putting -ss before -i seeks the input; a zero or negative time takes the first frame.
        string seek = atSeconds > 0 ? $"-ss {atSeconds.ToString(CultureInfo.InvariantCulture)} " : "";
        var args =
            $"-y {seek}-i \"{input}\" " +
            $"-frames:v 1 " +
            $"-vf \"scale='min({maxWidth},iw)':-2\" " +
            $"\"{output}\"";

        var (_, stderr, code) = await RunAsync(_ffmpegPath, args, ct);
        if (code != 0) throw new InvalidOperationException($"ffmpeg thumbnail failed (exit {code}): {stderr}");
        // A zero exit code is not trusted alone; the output file must also exist.
        if (!File.Exists(output)) throw new InvalidOperationException("ffmpeg thumbnail produced no file: " + stderr);
    }

    private async Task<(string stdout, string stderr, int exitCode)> RunAsync(
        string exe, string args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = args,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        _log.LogDebug("Running: {Exe} {Args}", exe, args);

        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start " + exe);
        // Run below normal priority so the player keeps its share of the CPU.
        try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
        // Both pipes are drained before waiting, so a full stderr buffer cannot stall the child
        // while WaitForExit blocks.
        var stdoutTask = p.StandardOutput.ReadToEndAsync();
        var stderrTask = p.StandardError.ReadToEndAsync();
        try
        {
            await p.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // On cancel the whole process tree is killed and the cancellation rethrown; the output
            // tasks are then left unawaited.
            try { p.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        string stdout = await stdoutTask;
        string stderr = await stderrTask;
        return (stdout, stderr, p.ExitCode);
    }
}
