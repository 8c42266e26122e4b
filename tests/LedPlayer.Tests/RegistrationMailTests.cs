/*
 * Drives registration end to end with auto-confirmation off and the SMTP port pointed at SmtpSink.
 * The test registers, captures the mail and pulls out the confirm link. It then sees login
 * refused, confirms once, sees the token spent and finally logs in. PostWithCaptcha gets a fresh
 * captcha from the app's own MathCaptcha and answers it, so every form post passes the captcha
 * check.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using LedPlayer.Infrastructure.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LedPlayer.Tests;

public class RegistrationMailTests
{
    [Fact]
    public async Task RegisterSendsTheConfirmMailWhoseLinkLetsTheUserSignIn()
    {
        using var sink = new SmtpSink();
        using var app = new LedPlayerFactory
        {
            Settings = { ["Auth:AutoConfirmEmail"] = "false", ["Smtp:Port"] = sink.Port.ToString() }   // as the README tries it
        };
        // Redirects are not followed, so each step's Location header can be checked.
        var client = app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        var reg = await PostWithCaptcha(app, client, "/auth/register",
            ("email", "fan@club.example"), ("orgName", "Club"), ("password", "secret1"));
        Assert.StartsWith("/login?info=registered&", reg.Headers.Location!.OriginalString);

        // Waits at most 10 s for the sink's DATA, then parses it as a MIME message.
        var mail = MimeKit.MimeMessage.Load(new MemoryStream(await sink.Received.Task.WaitAsync(TimeSpan.FromSeconds(10))));
        Assert.Equal("fan@club.example", mail.To.Mailboxes.Single().Address);
        // Only the path and query are used below, since the link's host need not be the test
        // server's.
        var link = new Uri(Regex.Match(mail.HtmlBody, @"href=""([^""]*/confirm-email\?token=[^""]+)""").Groups[1].Value);

        var notYet = await PostWithCaptcha(app, client, "/auth/login", ("email", "fan@club.example"), ("password", "secret1"));
        Assert.StartsWith("/login?err=notconfirmed", notYet.Headers.Location!.OriginalString);

        var confirm = await client.GetAsync(link.PathAndQuery);
        Assert.Equal("/login?info=confirmed", confirm.Headers.Location!.OriginalString);
        var again = await client.GetAsync(link.PathAndQuery);   // the token is used up
        Assert.Equal("/login?err=notconfirmed", again.Headers.Location!.OriginalString);

        var login = await PostWithCaptcha(app, client, "/auth/login", ("email", "fan@club.example"), ("password", "secret1"));
        Assert.Equal("/", login.Headers.Location!.OriginalString);
    }

    private static Task<HttpResponseMessage> PostWithCaptcha(LedPlayerFactory app, HttpClient client, string path,
        params (string Key, string Value)[] fields)
    {
        // The question is read as three space-separated parts, and any operator other than + is
        // taken as minus: for example, "7 - 3" gives 4.
        var (token, question) = app.Services.GetRequiredService<MathCaptcha>().Issue();
        var q = question.Split(' ');
        var answer = q[1] == "+" ? int.Parse(q[0]) + int.Parse(q[2]) : int.Parse(q[0]) - int.Parse(q[2]);
        var form = fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value))
            .Append(new("captchaToken", token)).Append(new("captchaAnswer", answer.ToString()));
        return client.PostAsync(path, new FormUrlEncodedContent(form));
    }

    /// <summary>Minimal SMTP server on a free loopback port: accepts one message and hands over its DATA.</summary>
    private sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back after Start.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public TaskCompletionSource<byte[]> Received { get; } = new();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public SmtpSink()
        {
            _listener.Start();
            // Serving runs in the background, so the constructor returns at once and Port can be
            // used straight away.
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            // Only one connection is accepted; when it closes, serving ends.
            using var tcp = await _listener.AcceptTcpClientAsync();
            var stream = tcp.GetStream();
            // Latin-1 maps each byte to one char and back, so the message bytes pass unchanged
            // through the re-encoding before TrySetResult.
            var reader = new StreamReader(stream, Encoding.Latin1);
            async Task Say(string line) => await stream.WriteAsync(Encoding.ASCII.GetBytes(line + "\r\n"));
            await Say("220 sink");
            while (await reader.ReadLineAsync() is { } cmd)
            {
                if (cmd.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                {
                    await Say("354 go on");
                    var data = new StringBuilder();
                    // Reads up to the lone "." line, undoing dot-stuffing ("..x" becomes ".x") and
                    // restoring CRLF line ends.
                    while (await reader.ReadLineAsync() is { } line && line != ".")
                        data.Append(line.StartsWith("..") ? line[1..] : line).Append("\r\n");
                    await Say("250 queued");
                    // TrySetResult keeps the first message if DATA comes again.
                    Received.TrySetResult(Encoding.Latin1.GetBytes(data.ToString()));
                }
                else if (cmd.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase)) { await Say("221 bye"); break; }
                else await Say("250 ok");
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
