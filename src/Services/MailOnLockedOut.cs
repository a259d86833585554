using System.Collections.Generic;
using System.Threading.Tasks;
using Jellyfin.Data.Events.Users;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Library;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Benachrichtigt das Konto und alle Administratoren, sobald ein Konto nach zu
/// vielen fehlgeschlagenen Anmeldungen gesperrt wird.
/// </summary>
public class MailOnLockedOut : IEventConsumer<UserLockedOutEventArgs>
{
    private readonly IApplicationPaths _paths;
    private readonly IUserManager _users;
    private readonly ILogger<MailOnLockedOut> _logger;

    /// <summary>
    /// Erzeugt den Event-Konsumenten mit seinen Abhängigkeiten.
    /// </summary>
    public MailOnLockedOut(IApplicationPaths paths, IUserManager users, ILogger<MailOnLockedOut> logger)
    {
        _paths = paths;
        _users = users;
        _logger = logger;
    }

    /// <summary>
    /// Sendet die Sperrmeldung an das gesperrte Konto und an alle Administratoren.
    /// </summary>
    public Task OnEvent(UserLockedOutEventArgs eventArgs)
    {
        // The locked account is read from the event argument; no null check is made here, so the
        // event is assumed to always carry a user.
        var user = eventArgs.Argument;
        _logger.LogWarning("Better-Jellyfin: Konto {User} wurde gesperrt", user.Username);
        // The account itself is told first, with a fixed German text under the "change" key that
        // the "securityChange" template is expected to use.
        MailCenter.NotifyUser(_paths, user.Id, user.Username, "securityChange", new Dictionary<string, string>
        {
            ["change"] = "Dein Konto wurde nach zu vielen fehlgeschlagenen Anmeldungen gesperrt.",
        }, _logger);
        // Administrators get an empty value set; only the username identifies the locked account
        // in their mail.
        MailCenter.NotifyAdmins(_paths, _users, user.Username, "adminAccountLocked", new Dictionary<string, string>(), _logger);
        return Task.CompletedTask;
    }
}
