namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Transporte de correo electrónico (SMTP, MimeKit). El servicio <b>no</b> depende del
/// contenido: quien lo use decide asunto y cuerpo.
/// Solo se usa si <see cref="IsConfigured"/> es <see langword="true"/>.
/// </summary>
public interface IEmailSender
{
    /// <summary>Envía un correo.</summary>
    Task SendAsync(string toEmail, string subject, string htmlBody, string? plainBody = null, CancellationToken ct = default);

    /// <summary>
    /// Check this before SendAsync, because the summary restricts use to a configured sender.
    /// </summary>
    bool IsConfigured { get; }
}
