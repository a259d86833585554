/*
 * Reacts to Jellyfin's password-changed event by logging the change and requesting a
 * "securityChange" notification to that user's stored address. The text says the password was
 * changed. Delivery, the preference check and the access check all happen in
 * MailCenter.NotifyUser.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Jellyfin.Data.Events.Users;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Events;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    /// <summary>
    /// Sicherheitsmail bei jeder Passwortänderung – unabhängig davon, wo sie
    /// ausgelöst wurde.
    /// </summary>
    public class MailOnPasswordChanged(IApplicationPaths paths, ILogger<MailOnPasswordChanged> logger) : IEventConsumer<UserPasswordChangedEventArgs>
    {
        public Task OnEvent(UserPasswordChangedEventArgs eventArgs)
        {
            var user = eventArgs.Argument;
            logger.LogInformation("Better-Jellyfin: Passwort von {User} wurde geändert", user.Username);
            MailCenter.NotifyUser(paths, user.Id, user.Username, "securityChange",
                new Dictionary<string, string> { ["change"] = "Dein Passwort wurde geändert." }, logger);
            // Completes at once; NotifyUser sends in the background, so the event pipeline never
            // waits on SMTP.
            return Task.CompletedTask;
        }
    }
}
