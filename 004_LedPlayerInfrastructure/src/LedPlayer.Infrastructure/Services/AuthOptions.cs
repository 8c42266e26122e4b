namespace LedPlayer.Infrastructure.Services;

/// <summary>Settings of the "Auth" section: demo accounts, confirmation mail and forced login.</summary>
public class AuthOptions
{
    public bool AutoConfirmEmail { get; set; }
    public int ConfirmTokenLifetimeHours { get; set; } = 48;
    public string? NotifyTo { get; set; }
    public bool RequireLogin { get; set; }
    public List<string> Admins { get; set; } = new();

    public bool IsAdmin(string? email) =>
        !string.IsNullOrWhiteSpace(email) && Admins.Any(a => string.Equals(a.Trim(), email.Trim(), StringComparison.OrdinalIgnoreCase));
}
