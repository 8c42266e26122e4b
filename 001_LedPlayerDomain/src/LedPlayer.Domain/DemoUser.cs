/*
 * A demo account with email, organisation, password hash, an email-confirmation token and its
 * expiry, and the time of the last login.
 */
namespace LedPlayer.Domain;

public class DemoUser
{
    public int Id { get; set; }
    /// <summary>
    /// Starts false, so a new account is unconfirmed.
    /// </summary>
    public bool EmailConfirmed { get; set; }
    public string? ConfirmToken { get; set; }
    public DateTimeOffset? ConfirmTokenExpires { get; set; }
    public DateTimeOffset? LastLoginAt { get; set; }
    public string Email { get; set; } = "";
    public string OrgName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
