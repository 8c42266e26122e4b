/*
 * Finds the SMTP password by checking, in order, an environment variable, a file under ProgramData
 * and a file in the repo root. It returns the first trimmed, non-empty value, or null when none
 * has one.
 */
namespace LedPlayer.Infrastructure.Services;

public class SmtpSecretLoader
{
    private readonly PathResolver _paths;
    public SmtpSecretLoader(PathResolver paths) { _paths = paths; }

    public string? Load()
    {
        var env = Environment.GetEnvironmentVariable("LEDPLAYER_SMTP_PASS");
        if (!string.IsNullOrWhiteSpace(env)) return env.Trim();

        var centralized = Environment.ExpandEnvironmentVariables(@"%PROGRAMDATA%\LedPlayer\smtp.secret");
        // A file that is blank after trimming falls through to the next source.
        if (File.Exists(centralized))
        {
            var p = File.ReadAllText(centralized).Trim();
            if (!string.IsNullOrEmpty(p)) return p;
        }

        var legacy = Path.Combine(_paths.RepoRoot, "smtp.secret.local");
        if (File.Exists(legacy))
        {
            var p = File.ReadAllText(legacy).Trim();
            if (!string.IsNullOrEmpty(p)) return p;
        }
        return null;
    }
}
