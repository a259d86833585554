/*
 * Renders mail templates with placeholder values, sends them over SMTP and records each delivery
 * attempt in a capped log kept in the mail settings store. SendTemplateAsync looks up the
 * template, adds server, date and custom values, and builds either HTML plus derived plain text or
 * plain text only. It then hands the result to DeliverAsync, which SendPlainAsync also calls
 * directly with a prepared message. NotifyUser, NotifyAdmins and NotifyAddress pick recipients
 * from stored addresses and notice preferences and send in the background, so callers never wait.
 * SMTP failures come back as a message string, and null means sent or skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Data;
using Jellyfin.Database.Implementations.Enums;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    /// <summary>Versand aus Vorlagen, Meldungen an Benutzer und Verwaltung sowie Versandprotokoll.</summary>
    public static class MailCenter
    {
        /// <summary>
        /// Number of newest log entries kept; DeliverAsync trims anything older after each insert.
        /// </summary>
        private const int LogSize = 100;

        /// <summary>
        /// Sendet eine Vorlage an eine Adresse. Bei deaktivierter Vorlage geschieht
        /// nichts; beim Test wird sie dennoch versendet. Ergibt die Rückgabe eine
        /// Meldung statt <see langword="null" />, ist der Versand fehlgeschlagen.
        /// </summary>
        public static async Task<string> SendTemplateAsync(IApplicationPaths paths, string key, string to,
            IDictionary<string, string> values, ILogger? logger, bool test, CancellationToken token)
        {
            // An unknown key ends here with a message, before the settings are read and without a
            // log entry.
            var info = MailTemplates.Info(key);
            if (info is null)
            {
                return "Unbekannte Vorlage.";
            }

            var data = MailStore.Read(paths);
            var raw = MailTemplates.Effective(data, info);
            // Tests send a disabled template anyway; outside tests, a disabled template yields
            // null, which looks the same as success and writes no log entry because DeliverAsync
            // is never reached.
            if (!test && !raw.Enabled)
            {
                return null;
            }

            // Copies the caller's values so the caller's dictionary stays unchanged; server and
            // date replace any caller keys of the same name. The date is local time in
            // day.month.year hours:minutes form.
            var render = new Dictionary<string, string>(values)
            {
                ["server"] = data.ServerName,
                ["date"] = DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE"))
            };
            MailTemplates.ApplyCustom(render, data);

            string subject;
            string plain;
            string html;

            // The subject is rendered before the HTML-only keys are added, so images, logo, accent
            // and background are not available to subject placeholders.
            subject = MailTemplates.Render(raw.Subject, render);
            if (raw.Html)
            {
                // If no public link base is known, images and background are empty, and the logo
                // falls back to the server name as text.
                render["images"] = MailImages.PublicBase(paths);
                render["logo"] = MailImages.LogoHtml(MailImages.LogoAddress(paths, data), data.ServerName);
                render["accent"] = MailImages.Accent();
                render["background"] = MailImages.BackgroundAddress(paths);
                MailTemplates.ApplyCustom(render, data);
                html = MailTemplates.FinishHtml(MailTemplates.RenderHtml(raw.Body, render));
                // The plain-text part is derived from the finished HTML, so both MIME parts carry
                // the same content.
                plain = MailTemplates.ToPlain(html);
            }
            else
            {
                plain = MailTemplates.Render(raw.Body, render);
                // With no HTML here, SmtpSender.BuildMessage generates the HTML part from the
                // plain body.
                html = null;
            }

            var mail = new OutgoingMail(to, subject, plain, html);
            return await DeliverAsync(paths, data, key, mail, logger, token).ConfigureAwait(false);
        }

        /// <summary>Sendet eine frei gestaltete Nachricht (z.&#160;B. die Testmail).</summary>
        public static Task<string> SendPlainAsync(IApplicationPaths paths, string key, OutgoingMail mail, ILogger? logger, CancellationToken token)
        {
            // No template lookup or enabled check: the message goes out as given whenever the mail
            // setup is Ready.
            return DeliverAsync(paths, MailStore.Read(paths), key, mail, logger, token);
        }

        private static async Task<string> DeliverAsync(IApplicationPaths paths, MailSettings data, string key,
            OutgoingMail mail, ILogger? logger, CancellationToken token)
        {
            // When the setup is not ready, this returns before any connection is made and writes
            // no log entry.
            if (!data.Ready)
            {
                return "Der E-Mail-Versand ist noch nicht eingerichtet.";
            }

            string error = null;
            try
            {
                // Only MailException is caught, and SendAsync maps timeouts, socket, TLS and
                // connection errors to it. Other exceptions, including cancellation by the
                // caller's token, propagate without a log entry.
                await SmtpSender.SendAsync(data, mail, token).ConfigureAwait(false);
            }
            catch (MailException fehler)
            {
                error = fehler.Message;
            }

            // Newest entries go to index 0. With 101 entries, RemoveRange(100, 1) drops the single
            // oldest. The result of Update is not used.
            MailStore.Update(paths, live =>
            {
                live.Log.Insert(0, new MailLogEntry { At = DateTime.UtcNow, Key = key, To = mail.To, Ok = error is null, Error = error });
                if (live.Log.Count > LogSize)
                {
                    live.Log.RemoveRange(LogSize, live.Log.Count - LogSize);
                }

                return 0;
            });

            if (error is null)
            {
                logger?.LogInformation("Better-Jellyfin: E-Mail {Key} wurde versendet", key);
            }
            else
            {
                logger?.LogWarning("Better-Jellyfin: E-Mail {Key} fehlgeschlagen: {Error}", key, error);
            }

            // Null means the server accepted the message.
            return error;
        }

        /// <summary>
        /// Sendet eine Benachrichtigung im Hintergrund an die hinterlegte Adresse
        /// eines Benutzers, sofern er sie wünscht.
        /// </summary>
        public static void NotifyUser(IApplicationPaths paths, Guid user, string userName, string key,
            IDictionary<string, string> values, ILogger? logger)
        {
            // The access check runs only when MultiStore.MayHaveShadows is true; a user who lacks
            // "notifications" there gets no mail.
            if (MultiStore.MayHaveShadows(paths) && MultiAccess.Lacks(MultiStore.Read(paths), user, "notifications"))
            {
                return;
            }

            var data = MailStore.Read(paths);
            // Addresses are keyed by the user id as 32 hex digits without hyphens; an empty stored
            // address counts as none.
            if (!data.Ready || !data.UserAddresses.TryGetValue(user.ToString("N"), out var address) || address.Length == 0)
            {
                return;
            }

            if (!MailNotices.Wants(data, user.ToString("N"), key))
            {
                return;
            }

            NotifyAddress(paths, address, userName, key, values, logger);
        }

        /// <summary>
        /// „Verwaltungsmails“ im Hintergrund versenden, standardmäßig an alle
        /// aktiven Administratoren. <paramref name="subject" /> ersetzt {user} in den Texten.
        /// </summary>
        public static void NotifyAdmins(IApplicationPaths paths, IUserManager users, string subject,
            string key, IDictionary<string, string> values, ILogger? logger)
        {
            // Die Push-Ziele bekommen dieselben Meldungen, auch ohne eingerichteten Mail-Versand.
            PushCenter.Notify(paths, key, subject, values, logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);
            // The push call above has already run, so an unready mail setup stops only the mail
            // part.
            var data = MailStore.Read(paths);
            if (!data.Ready)
            {
                return;
            }

            // visible holds every administrator address on file, even for administrators who opted
            // out. This keeps AdminAddress from being mailed when it equals one of theirs. Both
            // sets ignore case, so addresses that differ only in letter case are counted once.
            var visible = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var admin in users.GetUsers().Where(u => u.HasPermission(PermissionKind.IsAdministrator)))
            {
                var id = admin.Id.ToString("N");
                if (data.UserAddresses.TryGetValue(id, out var address) && address.Length > 0)
                {
                    visible.Add(address);
                    if (MailNotices.Wants(data, id, key))
                    {
                        targets.Add(address);
                    }
                }
            }

            // The shared admin address uses its own preference entry under the key "adminAddress".
            if (data.AdminAddress.Length > 0 && !visible.Contains(data.AdminAddress) && MailNotices.Wants(data, "adminAddress", key))
            {
                targets.Add(data.AdminAddress);
            }

            foreach (var address in targets)
            {
                // The subject is passed in as the user name, so it fills {user} in the template.
                NotifyAddress(paths, address, subject, key, values, logger);
            }
        }

        /// <summary>Sendet eine Vorlage im Hintergrund an eine bestimmte Adresse.</summary>
        public static void NotifyAddress(IApplicationPaths paths, string to, string userName, string key,
            IDictionary<string, string> values, ILogger? logger)
        {
            // user is set last and replaces any "user" entry in values.
            var all = new Dictionary<string, string>(values) { ["user"] = userName };
            // Fire-and-forget: no cancellation, and test is false so disabled templates are
            // skipped. The returned error is ignored here because DeliverAsync already logged it.
            // The catch logs anything else that escapes.
            _ = System.Threading.Tasks.Task.Run(new System.Func<System.Threading.Tasks.Task>(
                async () =>
                {
                    try
                    {
                        await SendTemplateAsync(paths, key, to, all, logger, false, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception error)
                    {
                        logger?.LogWarning(error, "Better-Jellyfin: E-Mail {Key} konnte nicht versendet werden", key);
                    }
                }));
        }
    }
}
