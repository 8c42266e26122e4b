/*
 * Connection and sender settings for SMTP mail, with STARTTLS on by default and implicit SSL off;
 * the password is not held here.
 */
namespace LedPlayer.Infrastructure.Services;

public class SmtpOptions
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 587;
    public string User { get; set; } = "";
    public string From { get; set; } = "";
    public string FromName { get; set; } = "LedPlayer";
    public bool UseSslOnConnect { get; set; }
    public bool UseStartTls { get; set; } = true;
    public string PublicBaseUrl { get; set; } = "";
    public bool Auto { get; set; }
}
