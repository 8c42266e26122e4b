/*
 * Sends HTML mail over SMTP with MailKit, using host, sender and security settings from
 * SmtpOptions and a password loaded from SmtpSecretLoader on each send. SendAsync refuses to run
 * unless Host and From are set. It builds a two-part message whose plain-text part is either
 * supplied or made by stripping tags from the HTML. A new client then connects, optionally
 * authenticates, sends and disconnects on each call. Failures are logged and rethrown to the
 * caller.
 */
using System.Net;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;

namespace LedPlayer.Infrastructure.Services;

/// <summary>SMTP üzerinden mail gönderimi (MailKit). Yapılandırma: <c>Smtp</c>.</summary>
public class SmtpEmailSender : IEmailSender
{
    private readonly SmtpOptions _opt;
    private readonly SmtpSecretLoader _secrets;
    private readonly ILogger<SmtpEmailSender> _log;

    public SmtpEmailSender(IOptions<SmtpOptions> opt, SmtpSecretLoader secrets, ILogger<SmtpEmailSender> log)
    {
        _opt = opt.Value;
        _secrets = secrets;
        _log = log;
    }

    /// <summary>
    /// Lets callers skip sending quietly instead of catching the exception SendAsync throws when
    /// this is false.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_opt.Host) && !string.IsNullOrWhiteSpace(_opt.From);

    public async Task SendAsync(string toEmail, string subject, string htmlBody, string? plainBody = null, CancellationToken ct = default)
    {
        if (!IsConfigured) throw new InvalidOperationException("SMTP yapılandırılmamış (Smtp:Host / Smtp:From boş).");

        var password = _secrets.Load();

        var msg = new MimeMessage();
        msg.From.Add(new MailboxAddress(_opt.FromName, _opt.From));
        msg.To.Add(MailboxAddress.Parse(toEmail));
        msg.Subject = subject;

        var bb = new BodyBuilder
        {
            HtmlBody = htmlBody,
            TextBody = plainBody ?? StripHtml(htmlBody)
        };
        msg.Body = bb.ToMessageBody();

        using var client = new SmtpClient();
        try
        {
            // Yapılandırılan güvenlik moduna göre bağlan.
            var socket = _opt.Auto ? SecureSocketOptions.Auto
                       : _opt.UseSslOnConnect ? SecureSocketOptions.SslOnConnect
                       : _opt.UseStartTls ? SecureSocketOptions.StartTls
                       : SecureSocketOptions.None;
            // The flags are checked in the order Auto, SslOnConnect, StartTls, so when several are
            // set the first one wins. With none set, the connection is not encrypted.
            await client.ConnectAsync(_opt.Host, _opt.Port, socket, ct);
            // Authenticates only when both a user name and a loaded password are present;
            // otherwise the mail is sent without authentication.
            if (!string.IsNullOrEmpty(_opt.User) && !string.IsNullOrEmpty(password))
                await client.AuthenticateAsync(_opt.User, password, ct);
            await client.SendAsync(msg, ct);
            await client.DisconnectAsync(true, ct);
            _log.LogInformation("SMTP sent to {To} subject={Subject}", toEmail, subject);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "SMTP send failed to {To}", toEmail);
            throw;
        }
    }

    /// <summary>
    /// Drops everything between '&lt;' and '&gt;' and then decodes entities, so "&lt;p&gt;a
    /// &amp;amp; b&lt;/p&gt;" becomes "a &amp; b".
    /// </summary>
    private static string StripHtml(string html)
    {
        // Çok basit strip — plain text alternatifi için
        var sb = new System.Text.StringBuilder(html.Length);
        bool inTag = false;
        foreach (var ch in html)
        {
            if (ch == '<') { inTag = true; continue; }
            if (ch == '>') { inTag = false; continue; }
            if (!inTag) sb.Append(ch);
        }
        return WebUtility.HtmlDecode(sb.ToString().Trim());
    }
}
