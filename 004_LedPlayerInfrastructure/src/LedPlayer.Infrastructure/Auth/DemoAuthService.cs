/*
 * Handles sign-up, sign-in, password change and email confirmation for demo accounts stored in the
 * DemoUsers set of the database context. Each public method that takes an email first trims and
 * lower-cases it, so lookups by Email match however the user typed it. Registration saves the user
 * before any mail goes out. It then notifies the configured admin address and, unless
 * AutoConfirmEmail is set, mails a link carrying a random token. ConfirmEmailAsync later consumes
 * that token, and ResendConfirmAsync replaces it. Passwords are hashed and checked with ASP.NET
 * Core Identity's PasswordHasher, and a successful login also upgrades hashes flagged for rehash.
 */
using System.Linq;
using System.Net;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Demo hesapları (organizasyon denemesi).
/// </summary>
public class DemoAuthService
{
    private readonly LedPlayerDbContext _db;
    private readonly IEmailSender _email;
    private readonly AuthOptions _opt;
    private readonly SmtpOptions _smtp;
    /// <summary>
    /// The stored hash records its own format and settings, which is how VerifyHashedPassword can
    /// report SuccessRehashNeeded for hashes made with older settings.
    /// </summary>
    private readonly PasswordHasher<DemoUser> _hasher = new();
    private readonly ILogger<DemoAuthService> _log;

    public DemoAuthService(LedPlayerDbContext db, IEmailSender email,
        IOptions<AuthOptions> opt, IOptions<SmtpOptions> smtp, ILogger<DemoAuthService> log)
    {
        _db = db;
        _email = email;
        _opt = opt.Value;
        _smtp = smtp.Value;
        _log = log;
    }

    /// <summary>
    /// Returns the outcome, the created user and, when the confirmation mail fails, the exception
    /// message. Validation failures and taken emails return before anything is written.
    /// EmailNotSent still means the user row exists, so registering again would hit EmailTaken; a
    /// retry goes through ResendConfirmAsync instead.
    /// </summary>
    public async Task<(RegisterResult Result, DemoUser? User, string? SendError)>
        RegisterAsync(string email, string orgName, string password, CancellationToken ct = default)
    {
        email = (email ?? "").Trim().ToLowerInvariant();
        orgName = (orgName ?? "").Trim();

        if (!IsValidEmail(email)) return (RegisterResult.InvalidEmail, null, null);
        // The organization name needs at least 2 characters after trimming, so " X " trims to "X"
        // and is rejected.
        if (string.IsNullOrWhiteSpace(orgName) || orgName.Length < 2) return (RegisterResult.MissingOrgName, null, null);
        // The password is not trimmed, so leading or trailing spaces count toward the 6-character
        // minimum.
        if (string.IsNullOrEmpty(password) || password.Length < 6) return (RegisterResult.WeakPassword, null, null);

        var existing = await _db.DemoUsers.FirstOrDefaultAsync(u => u.Email == email, ct);
        if (existing != null) return (RegisterResult.EmailTaken, null, null);

        // With AutoConfirmEmail the account is confirmed at once and carries no token. Otherwise
        // it gets a fresh token that expires ConfirmTokenLifetimeHours from now; a value of 24
        // puts the expiry one day after creation.
        var user = new DemoUser
        {
            Email = email,
            OrgName = orgName,
            EmailConfirmed = _opt.AutoConfirmEmail,
            ConfirmToken = _opt.AutoConfirmEmail ? null : NewToken(),
            ConfirmTokenExpires = _opt.AutoConfirmEmail ? null : DateTimeOffset.UtcNow.AddHours(_opt.ConfirmTokenLifetimeHours),
            CreatedAt = DateTimeOffset.UtcNow
        };
        // Hashed after the object is built because the hasher takes the user instance as an
        // argument.
        user.PasswordHash = _hasher.HashPassword(user, password);
        _db.DemoUsers.Add(user);
        // The row is persisted before any mail is sent, so a mail failure below leaves a saved,
        // unconfirmed account.
        await _db.SaveChangesAsync(ct);

        // Yönetici bildirimi — fire-and-forget değil; SMTP gönderiminden ÖNCE yapılır ki
        // doğrulama maili ulaşmasa da kaydı izleyebilelim.
        try { await SendAdminNotificationAsync(user, ct); }
        catch (Exception ex) { _log.LogWarning(ex, "Admin notification failed for {Email}", email); }

        if (_opt.AutoConfirmEmail) return (RegisterResult.Ok, user, null);

        try
        {
            await SendConfirmEmailAsync(user, ct);
            return (RegisterResult.Ok, user, null);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Confirmation email send failed for {Email}", email);
            // The caller gets the saved user together with the failure text.
            return (RegisterResult.EmailNotSent, user, ex.Message);
        }
    }

    /// <summary>
    /// Checks run in this order: unknown email, wrong password, unconfirmed email. The unconfirmed
    /// case returns the user but does not update LastLoginAt or save anything.
    /// </summary>
    public async Task<(LoginResult Result, DemoUser? User)> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        email = (email ?? "").Trim().ToLowerInvariant();
        var user = await _db.DemoUsers.FirstOrDefaultAsync(u => u.Email == email, ct);
        if (user == null) return (LoginResult.NotFound, null);

        // A null password is checked as an empty string.
        var v = _hasher.VerifyHashedPassword(user, user.PasswordHash, password ?? "");
        if (v == PasswordVerificationResult.Failed) return (LoginResult.BadPassword, null);
        if (!user.EmailConfirmed) return (LoginResult.NotConfirmed, user);

        // When the stored hash uses outdated settings, it is replaced with a fresh hash of the
        // same password. The SaveChangesAsync below persists it together with LastLoginAt.
        if (v == PasswordVerificationResult.SuccessRehashNeeded)
            user.PasswordHash = _hasher.HashPassword(user, password ?? "");
        user.LastLoginAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
        return (LoginResult.Ok, user);
    }

    /// <summary>
    /// The new password's length is checked before the database is touched. The current password
    /// must then verify, and a SuccessRehashNeeded result counts as a match here.
    /// </summary>
    public async Task<ChangePasswordResult> ChangePasswordAsync(string email, string currentPassword, string newPassword, CancellationToken ct = default)
    {
        email = (email ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(newPassword) || newPassword.Length < 6) return ChangePasswordResult.WeakPassword;
        var user = await _db.DemoUsers.FirstOrDefaultAsync(u => u.Email == email, ct);
        if (user == null) return ChangePasswordResult.NotFound;

        var v = _hasher.VerifyHashedPassword(user, user.PasswordHash, currentPassword ?? "");
        if (v == PasswordVerificationResult.Failed) return ChangePasswordResult.BadCurrent;

        user.PasswordHash = _hasher.HashPassword(user, newPassword);
        await _db.SaveChangesAsync(ct);
        return ChangePasswordResult.Ok;
    }

    /// <summary>
    /// An empty, unknown or expired token returns false and changes nothing. On success the token
    /// and its expiry are cleared, so a second use of the same link finds no user and returns
    /// false.
    /// </summary>
    public async Task<bool> ConfirmEmailAsync(string token, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token)) return false;
        var u = await _db.DemoUsers.FirstOrDefaultAsync(x => x.ConfirmToken == token, ct);
        if (u == null) return false;
        // A null expiry never expires. A past expiry rejects the token, for example one created 25
        // hours ago with a 24-hour lifetime.
        if (u.ConfirmTokenExpires.HasValue && u.ConfirmTokenExpires.Value < DateTimeOffset.UtcNow) return false;
        u.EmailConfirmed = true;
        u.ConfirmToken = null;
        u.ConfirmTokenExpires = null;
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Returns false for unknown or already confirmed emails. Only one token is stored per user, so
    /// saving the new one makes any earlier link fail. If the send fails, it is logged and false is
    /// returned, but the new token stays saved.
    /// </summary>
    public async Task<bool> ResendConfirmAsync(string email, CancellationToken ct = default)
    {
        email = (email ?? "").Trim().ToLowerInvariant();
        var u = await _db.DemoUsers.FirstOrDefaultAsync(x => x.Email == email, ct);
        if (u == null || u.EmailConfirmed) return false;
        u.ConfirmToken = NewToken();
        u.ConfirmTokenExpires = DateTimeOffset.UtcNow.AddHours(_opt.ConfirmTokenLifetimeHours);
        await _db.SaveChangesAsync(ct);
        try
        {
            await SendConfirmEmailAsync(u, ct);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Resend confirm failed for {Email}", email);
            return false;
        }
    }

    /// <summary>
    /// The link is PublicBaseUrl without its trailing slash, or a local default when that is unset,
    /// plus the URL-escaped token. Both callers set ConfirmToken before calling, which is why the
    /// null-forgiving operator holds. The organization name is HTML-encoded before it goes into the
    /// body.
    /// </summary>
    private async Task SendConfirmEmailAsync(DemoUser user, CancellationToken ct)
    {
        var baseUrl = (_smtp.PublicBaseUrl ?? "").TrimEnd('/');
        if (string.IsNullOrEmpty(baseUrl)) baseUrl = "http://localhost:5216";
        var link = baseUrl + "/confirm-email?token=" + Uri.EscapeDataString(user.ConfirmToken!);
        var subject = "LedPlayMeter demo hesabınızı doğrulayın";
        var html = $@"<!doctype html><html><body style=""font-family:Arial,sans-serif;max-width:560px;margin:auto;color:#222"">
<h2 style=""color:#0d6efd"">LedPlayMeter demo</h2>
<p>Merhaba <strong>{WebUtility.HtmlEncode(user.OrgName)}</strong>,</p>
<p>LedPlayMeter demo hesabınızı oluşturdunuz. Aktive etmek için aşağıdaki linke tıklayın:</p>
<p style=""margin:24px 0""><a href=""{link}"" style=""display:inline-block;padding:12px 24px;background:#0d6efd;color:#fff;text-decoration:none;border-radius:4px;font-weight:600"">Hesabımı doğrula</a></p>
<p style=""font-size:13px;color:#666"">Buton çalışmazsa şu adresi tarayıcıya yapıştırın:<br>
<code style=""word-break:break-all"">{link}</code></p>
<p style=""font-size:13px;color:#666"">Bu link {_opt.ConfirmTokenLifetimeHours} saat geçerlidir.</p>
<hr style=""border:0;border-top:1px solid #eee;margin:32px 0"">
<p style=""font-size:12px;color:#999"">Bu kaydı siz yapmadıysanız bu mesajı yok sayabilirsiniz.<br>
contact@vendor.example</p>
</body></html>";
        await _email.SendAsync(user.Email!, subject, html, null, ct);
    }

    /// <summary>Yeni bir demo kaydı için yönetici bildirim e-postası.</summary>
    private async Task SendAdminNotificationAsync(DemoUser user, CancellationToken ct)
    {
        // Returns quietly when no recipient is set or the sender reports it is not configured, so
        // registration works without SMTP. Send exceptions propagate to RegisterAsync, which logs
        // them.
        var target = _opt.NotifyTo;
        if (string.IsNullOrEmpty(target) || !_email.IsConfigured) return;
        var subject = "LedPlayMeter demo: yeni kayıt — " + user.OrgName;
        // CreatedAt is stored in UTC and converted to the server's local time zone for display.
        var when = user.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm 'TSI'");
        var html = $@"<!doctype html><html><body style=""font-family:Arial,sans-serif;max-width:560px;margin:auto;color:#222"">
<h3 style=""color:#0d6efd"">Yeni demo kaydı</h3>
<table style=""border-collapse:collapse;font-size:14px"">
<tr><td style=""padding:6px 12px 6px 0;color:#666"">Kurum</td><td><strong>{WebUtility.HtmlEncode(user.OrgName)}</strong></td></tr>
<tr><td style=""padding:6px 12px 6px 0;color:#666"">E-posta</td><td>{WebUtility.HtmlEncode(user.Email)}</td></tr>
<tr><td style=""padding:6px 12px 6px 0;color:#666"">Kayıt zamanı</td><td>{when}</td></tr>
<tr><td style=""padding:6px 12px 6px 0;color:#666"">Durum</td><td>E-posta doğrulaması bekliyor</td></tr>
</table>
<p style=""margin-top:24px;font-size:13px;color:#666"">
Tüm kayıtları görmek için: <a href=""{(_smtp.PublicBaseUrl ?? "").TrimEnd('/')}/users"">{(_smtp.PublicBaseUrl ?? "").TrimEnd('/')}/users</a>
</p>
</body></html>";
        await _email.SendAsync(target!, subject, html, null, ct);
    }

    /// <summary>
    /// 32 bytes from the cryptographic random generator, rendered as 64 hex characters.
    /// </summary>
    private static string NewToken() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));

    private static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email) || email.Length > 254) return false;
        int at = email.IndexOf('@');
        if (at <= 0 || at == email.Length - 1) return false;
        if (email.IndexOf('@', at + 1) >= 0) return false;
        var dom = email[(at + 1)..];
        return dom.Contains('.') && !dom.StartsWith('.') && !dom.EndsWith('.');
    }
}
