/*
 * Speaks SMTP directly over a TcpClient to deliver one message. The exchange runs in order:
 * connect, optional implicit TLS, greeting, EHLO, optional STARTTLS with a second EHLO,
 * authentication, envelope, DATA with a dot-stuffed MIME body, then QUIT. The nested Session holds
 * the current stream and a line reader and swaps both when TLS starts, so every later command goes
 * through the encrypted stream. BuildMessage assembles a multipart/alternative message with base64
 * text and HTML parts and RFC 2047 headers. Errors become MailException with user-facing German
 * messages, and one 45-second limit covers the whole exchange.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    /// <summary>Versand einer einzelnen Nachricht über SMTP (RFC 5321/5322 mit MIME).</summary>
    public static class SmtpSender
    {
        /// <summary>
        /// Covers the entire session, not each command.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromSeconds(45);

        /// <summary>
        /// Versendet die Nachricht. Wirft <see cref="MailException" /> mit einer
        /// dem Benutzer zeigbaren Meldung.
        /// </summary>
        public static async Task SendAsync(MailSettings settings, OutgoingMail mail, CancellationToken outer)
        {
            // Both addresses are checked before connecting. ValidAddress rejects whitespace,
            // control characters and angle brackets, so neither address can add lines or brackets
            // to the commands or headers built from them.
            if (!ValidAddress(settings.FromAddress) || !ValidAddress(mail.To))
            {
                throw new MailException("Absender- oder Empfängeradresse ist ungültig.");
            }

            // Credentials are only sent over TLS; any encryption value other than "ssl" or
            // "starttls" counts as none.
            if (settings.Encryption is not ("ssl" or "starttls") && settings.UserName.Length > 0)
            {
                throw new MailException("Ohne Verschlüsselung wird kein Passwort übertragen. Bitte STARTTLS oder SSL/TLS wählen.");
            }

            // The linked source fires on caller cancellation or after Limit. The catch filter
            // below tells the two apart.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(outer);
            timeout.CancelAfter(Limit);
            var token = timeout.Token;

            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(settings.Host, settings.Port, token).ConfigureAwait(false);
                await using var session = new Session(tcp.GetStream());

                // "ssl" means implicit TLS: the handshake happens before the 220 greeting is read.
                if (settings.Encryption == "ssl")
                {
                    await session.UpgradeAsync(settings, token).ConfigureAwait(false);
                }

                await session.ExpectAsync(220, token).ConfigureAwait(false);
                // Reply lines come back with the code stripped, so "250-STARTTLS" becomes
                // "STARTTLS" in caps.
                var caps = await session.CommandAsync("EHLO " + HeloName(), 250, token).ConfigureAwait(false);

                if (settings.Encryption == "starttls")
                {
                    if (!caps.Any(c => c.StartsWith("STARTTLS", StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new MailException("Der Server bietet kein STARTTLS an.");
                    }

                    await session.CommandAsync("STARTTLS", 220, token).ConfigureAwait(false);
                    await session.UpgradeAsync(settings, token).ConfigureAwait(false);
                    // RFC 3207 requires discarding capabilities learned before TLS, so the list is
                    // read again and replaces the earlier one. AUTH is then chosen from the
                    // post-TLS list.
                    caps = await session.CommandAsync("EHLO " + HeloName(), 250, token).ConfigureAwait(false);
                }

                // Reaching this with a user name means the check above guaranteed "ssl" or
                // "starttls".
                if (settings.UserName.Length > 0)
                {
                    await AuthenticateAsync(session, settings, caps, token).ConfigureAwait(false);
                }

                await session.CommandAsync("MAIL FROM:<" + settings.FromAddress + ">", 250, token).ConfigureAwait(false);
                // Exactly one recipient; any reply other than 250 throws.
                await session.CommandAsync("RCPT TO:<" + mail.To + ">", 250, token).ConfigureAwait(false);
                await session.CommandAsync("DATA", 354, token).ConfigureAwait(false);

                var message = BuildMessage(settings, mail, DateTime.UtcNow);
                // Dot-stuffing: a line starting with '.' gets a second one, so ".x" becomes "..x"
                // and cannot be read as the end-of-data marker.
                var stuffed = string.Join("\r\n", message.Split("\r\n", StringSplitOptions.None).Select(
                    l => l.StartsWith('.') ? "." + l : l));
                // Trailing line breaks are trimmed so the terminator is exactly CRLF, dot, CRLF
                // after the closing boundary.
                await session.WriteAsync(stuffed.TrimEnd('\r', '\n') + "\r\n.\r\n", token).ConfigureAwait(false);
                await session.ExpectAsync(250, token).ConfigureAwait(false);
                // The reply to QUIT is not read; disposing the session and client closes the
                // connection.
                await session.WriteAsync("QUIT\r\n", token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!outer.IsCancellationRequested)
            {
                // Cancellation while the caller's token is still active can only come from Limit.
                // If the caller cancelled, the OperationCanceledException propagates unchanged.
                throw new MailException("Der Mailserver antwortet nicht (Zeitüberschreitung).");
            }
            catch (SocketException error)
            {
                throw new MailException("Der Mailserver ist nicht erreichbar: " + error.Message);
            }
            catch (AuthenticationException)
            {
                // Raised when the TLS handshake fails, for example when certificate validation
                // rejects the server.
                throw new MailException("Die verschlüsselte Verbindung kam nicht zustande (Zertifikat ungültig?).");
            }
            catch (IOException error)
            {
                throw new MailException("Die Verbindung zum Mailserver brach ab: " + error.Message);
            }
        }

        private static string HeloName()
        {
            // Keeps only letters, digits and hyphens for the EHLO argument, so "my_pc.1" becomes
            // "mypc1"; an empty result falls back to "localhost".
            var host = Regex.Replace(Environment.MachineName, "[^A-Za-z0-9-]", string.Empty);
            return host.Length > 0 ? host : "localhost";
        }

        /// <summary>Baut die vollständige Nachricht mit Text- und HTML-Teil.</summary>
        public static string BuildMessage(MailSettings settings, OutgoingMail mail, DateTime utcNow)
        {
            // The body parts are base64, which never contains "-", so a line starting "--bj…"
            // cannot occur inside them.
            var boundary = "bj" + Guid.NewGuid().ToString("N");
            // Text after the first '@' serves as the domain of the Message-ID.
            var domain = settings.FromAddress[(settings.FromAddress.IndexOf('@', StringComparison.Ordinal) + 1)..];
            // Line breaks and tabs are removed, then inner quotes, before the name is wrapped in
            // quotes. A non-ASCII or long name is encoded together with its quotes.
            var from = settings.FromName.Length > 0
                ? EncodeHeader("\"" + Clean(settings.FromName).Replace("\"", string.Empty, StringComparison.Ordinal) + "\"") + " <" + settings.FromAddress + ">"
                : "<" + settings.FromAddress + ">";

            // Line endings are normalised to CRLF first, so "a\nb" and "a\r\nb" both become
            // "a\r\nb". The base64 output wraps at 76 characters.
            var text = Base64(mail.Body.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\n", "\r\n", StringComparison.Ordinal));
            var html = Base64(mail.Html ?? MailTemplates.ToHtml(mail.Body));

            // The blank line after Content-Type ends the headers. The parts end with the closing
            // boundary followed by "--".
            return "From: " + from + "\r\n"
                + "To: <" + mail.To + ">\r\n"
                + "Subject: " + EncodeHeader(mail.Subject) + "\r\n"
                + "Date: " + utcNow.ToString("r", CultureInfo.InvariantCulture) + "\r\n"
                + "Message-ID: <" + Guid.NewGuid().ToString("N") + "@" + domain + ">\r\n"
                + "MIME-Version: 1.0\r\n"
                + "Content-Type: multipart/alternative; boundary=\"" + boundary + "\"\r\n\r\n"
                + "--" + boundary + "\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n" + text + "\r\n"
                + "--" + boundary + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n" + html + "\r\n"
                + "--" + boundary + "--\r\n";
        }

        /// <summary>RFC-2047-kodierter Kopfzeilenwert (Base64/UTF-8, in Wörtern zu 75 Zeichen).</summary>
        public static string EncodeHeader(string text)
        {
            // Clean runs first so header values cannot contain line breaks. Printable ASCII under
            // 70 characters, including the empty string, is returned as is.
            text = Clean(text);
            if (text.All(c => c >= ' ' && c < 127) && text.Length < 70)
            {
                return text;
            }

            var words = new List<string>();
            var word = new StringBuilder();
            var used = 0;
            // Words are cut at 45 UTF-8 bytes without splitting a rune. 45 bytes give 60 base64
            // characters, plus 12 for "=?UTF-8?B?" and "?=", for 72, within the 75 limit. Words
            // are joined by CRLF and a space, which is header folding.
            foreach (var rune in text.EnumerateRunes())
            {
                var length = rune.Utf8SequenceLength;
                if (used + length > 45)
                {
                    words.Add(word.ToString());
                    word.Clear();
                    used = 0;
                }

                word.Append(rune.ToString());
                used += length;
            }

            words.Add(word.ToString());
            return string.Join("\r\n ", words.Select(p => "=?UTF-8?B?" + ToBase64(p) + "?="));
        }

        /// <summary>Prüft eine grundlegende E-Mail-Adresse ohne für Anzeigenamen nötige Zeichen.</summary>
        public static bool ValidAddress(string address)
        {
            // Allows at most 254 printable ASCII characters with no spaces or angle brackets.
            if (string.IsNullOrWhiteSpace(address) || address.Length > 254 || address.Any(c => c <= ' ' || c > '~' || c is '<' or '>'))
            {
                return false;
            }

            // The parsed address must equal the input exactly, so forms that parse to a different
            // address are refused.
            return MailAddress.TryCreate(address, out var parsed) && parsed.Address == address;
        }

        private static string Clean(string text)
        {
            // Each run of CR, LF or tab becomes a single space, then the ends are trimmed.
            return Regex.Replace(text, @"[\r\n\t]+", " ").Trim();
        }

        private static async Task AuthenticateAsync(Session session, MailSettings settings, List<string> caps, CancellationToken token)
        {
            // "AUTH PLAIN LOGIN" and "AUTH=PLAIN LOGIN" both yield ["PLAIN", "LOGIN"]. Without an
            // AUTH line the list is empty and the unsupported-method error follows.
            var methods = caps.FirstOrDefault(c => c.StartsWith("AUTH", StringComparison.OrdinalIgnoreCase))
                               ?.Split(new[] { ' ', '=' }, StringSplitOptions.RemoveEmptyEntries)
                               .Skip(1).Select(m => m.ToUpperInvariant()).ToList() ?? [];
            try
            {
                // PLAIN is preferred. It sends NUL, user name, NUL, password as one base64 string
                // and expects 235.
                if (methods.Contains("PLAIN"))
                {
                    await session.CommandAsync("AUTH PLAIN " + ToBase64("\0" + settings.UserName + "\0" + settings.Password), 235, token).ConfigureAwait(false);
                    return;
                }

                if (methods.Contains("LOGIN"))
                {
                    // LOGIN expects two 334 prompts, for user name then password, and 235 after
                    // the password.
                    await session.CommandAsync("AUTH LOGIN", 334, token).ConfigureAwait(false);
                    await session.CommandAsync(ToBase64(settings.UserName), 334, token).ConfigureAwait(false);
                    await session.CommandAsync(ToBase64(settings.Password), 235, token).ConfigureAwait(false);
                    return;
                }

                throw new MailException("Der Server bietet kein unterstütztes Anmeldeverfahren an.");
            }
            catch (MailException error) when (error.Message.StartsWith("Der Mailserver meldet", StringComparison.Ordinal))
            {
                // Only server rejections, which carry the prefix set in ExpectAsync, become the
                // credentials hint. Other MailExceptions, such as a closed connection, pass
                // through unchanged.
                throw new MailException("Anmeldung am Mailserver fehlgeschlagen. Benutzername und Passwort prüfen.");
            }
        }

        /// <summary>
        /// Single-line base64 without breaks, for commands and encoded header words.
        /// </summary>
        internal static string ToBase64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

        /// <summary>
        /// Wrapped base64 for the message bodies.
        /// </summary>
        private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text), Base64FormattingOptions.InsertLineBreaks);

        /// <summary>SMTP-Sitzung zeilenorientiert über Strom oder TLS-Strom.</summary>
        private sealed class Session : IAsyncDisposable
        {
            /// <summary>
            /// Both fields are replaced by UpgradeAsync, so they stay mutable.
            /// </summary>
            private Stream _stream;
            private StreamReader _reader;

            public Session(Stream stream)
            {
                _stream = stream;
                // leaveOpen is true, so disposing this reader during an upgrade leaves the
                // underlying stream usable for the TLS wrapper.
                _reader = new StreamReader(stream, Encoding.UTF8, false, 1024, true);
            }

            public async Task UpgradeAsync(MailSettings settings, CancellationToken token)
            {
                // With AllowInvalidCertificate the callback accepts every certificate; otherwise
                // default validation checks the certificate against TargetHost.
                SslStream ssl = settings.AllowInvalidCertificate
                    ? new SslStream(_stream, false, (_, _, _, _) => true)
                    : new SslStream(_stream, false);
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = settings.Host }, token).ConfigureAwait(false);
                // The old reader is dropped and both fields now point at the TLS stream. The
                // SslStream owns the inner stream, so disposing it later also closes the network
                // stream.
                _reader.Dispose();
                _stream = ssl;
                _reader = new StreamReader(ssl, Encoding.UTF8, false, 1024, true);
            }

            public Task WriteAsync(string text, CancellationToken token)
            {
                // Writes the UTF-8 bytes directly, with no buffering.
                return _stream.WriteAsync(Encoding.UTF8.GetBytes(text), token).AsTask();
            }

            /// <summary>Liest eine Antwort, prüft den Statuscode und liefert die Zeilen.</summary>
            public async Task<List<string>> ExpectAsync(int code, CancellationToken token)
            {
                var lines = new List<string>();
                string line;
                int status;
                do
                {
                    // End of stream means the server closed the connection.
                    line = await _reader.ReadLineAsync(token).ConfigureAwait(false) ?? throw new MailException("Der Mailserver hat die Verbindung beendet.");
                    if (line.Length < 3 || !int.TryParse(line.AsSpan(0, 3), out status))
                    {
                        throw new MailException("Der Mailserver antwortet unverständlich.");
                    }

                    // Multi-line replies continue while the fourth character is '-'. "250-host",
                    // "250-STARTTLS", "250 AUTH PLAIN" yields ["host", "STARTTLS", "AUTH PLAIN"],
                    // and the status comes from the last line.
                    lines.Add(line.Length > 4 ? line[4..] : string.Empty);
                }
                while (line.Length != 3 && line[3] != ' ');

                if (status != code)
                {
                    // This prefix is what AuthenticateAsync matches to turn a rejection into its
                    // credentials hint.
                    throw new MailException("Der Mailserver meldet: " + line);
                }

                return lines;
            }

            public async Task<List<string>> CommandAsync(string command, int code, CancellationToken token)
            {
                await WriteAsync(command + "\r\n", token).ConfigureAwait(false);
                return await ExpectAsync(code, token).ConfigureAwait(false);
            }

            public async ValueTask DisposeAsync()
            {
                // The TcpClient itself is disposed by the using in SendAsync.
                _reader.Dispose();
                await _stream.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
