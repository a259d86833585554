/*
 * Event consumers that turn user and server events into mails through MailCenter. They cover a
 * password change, an account lockout, a failed scheduled task and a login from an address or
 * device not seen before. Each handler works synchronously and returns a completed task. Lockouts
 * and logins notify both the user and the admins, password changes only the user, and failed tasks
 * only the admins. The login handler records known addresses and devices per user in MailStore and
 * decides inside one Update call whether to alert and why.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Jellyfin.Data.Events.System;
using Jellyfin.Data.Events.Users;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Events.Authentication;
using MediaBrowser.Model.Tasks;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Meldet auf Wunsch Passwortänderungen.
/// </summary>
public class MailOnPasswordChanged : IEventConsumer<UserPasswordChangedEventArgs>
{
    private readonly IApplicationPaths _paths;
    private readonly ILogger<MailOnPasswordChanged> _logger;

    public MailOnPasswordChanged(IApplicationPaths paths, ILogger<MailOnPasswordChanged> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    public Task OnEvent(UserPasswordChangedEventArgs eventArgs)
    {
        var user = eventArgs.Argument;
        _logger.LogInformation("Better-Jellyfin: Passwort von {User} wurde geändert", user.Username);
        // The "change" entry carries the text for the securityChange message kind, which the
        // lockout handler shares with its own text.
        MailCenter.NotifyUser(_paths, user.Id, user.Username, "securityChange", new Dictionary<string, string>
        {
            ["change"] = "Dein Passwort wurde geändert."
        }, _logger);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Meldet auf Wunsch, wenn ein Konto gesperrt wird.
/// </summary>
public class MailOnLockedOut : IEventConsumer<UserLockedOutEventArgs>
{
    private readonly IApplicationPaths _paths;
    private readonly IUserManager _users;
    private readonly ILogger<MailOnLockedOut> _logger;

    public MailOnLockedOut(IApplicationPaths paths, IUserManager users, ILogger<MailOnLockedOut> logger)
    {
        _paths = paths;
        _users = users;
        _logger = logger;
    }

    public Task OnEvent(UserLockedOutEventArgs eventArgs)
    {
        var user = eventArgs.Argument;
        _logger.LogWarning("Better-Jellyfin: Konto {User} wurde gesperrt", user.Username);
        MailCenter.NotifyUser(_paths, user.Id, user.Username, "securityChange", new Dictionary<string, string>
        {
            ["change"] = "Dein Konto wurde nach zu vielen fehlgeschlagenen Anmeldungen gesperrt."
        }, _logger);
        // Admins get the locked user's name with an empty details dictionary, separately from the
        // user's own notice.
        MailCenter.NotifyAdmins(_paths, _users, user.Username, "adminAccountLocked", new Dictionary<string, string>(), _logger);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Meldet fehlgeschlagene Hintergrundaufgaben.
/// </summary>
public class MailOnTaskFailed : IEventConsumer<TaskCompletionEventArgs>
{
    private readonly IApplicationPaths _paths;
    private readonly IUserManager _users;
    private readonly ILogger<MailOnTaskFailed> _logger;

    public MailOnTaskFailed(IApplicationPaths paths, IUserManager users, ILogger<MailOnTaskFailed> logger)
    {
        _paths = paths;
        _users = users;
        _logger = logger;
    }

    public Task OnEvent(TaskCompletionEventArgs eventArgs)
    {
        var result = eventArgs.Result;
        // Only failed runs notify; completed, cancelled or aborted runs send nothing.
        if (result.Status == TaskCompletionStatus.Failed)
        {
            // A task without a name is reported as "Unbekannt", and a missing error message
            // becomes an empty string.
            MailCenter.NotifyAdmins(_paths, _users, result.Name ?? "Unbekannt", "adminTaskFailed", new Dictionary<string, string>
            {
                ["change"] = result.ErrorMessage ?? string.Empty
            }, _logger);
        }

        return Task.CompletedTask;
    }
}

/// <summary>
/// Meldet Anmeldungen von unbekannten Adressen oder neuen Geräten.
/// </summary>
public class MailOnLogin : IEventConsumer<AuthenticationResultEventArgs>
{
    private readonly IApplicationPaths _paths;
    private readonly IUserManager _users;
    private readonly ILogger<MailOnLogin> _logger;

    public MailOnLogin(IApplicationPaths paths, IUserManager users, ILogger<MailOnLogin> logger)
    {
        _paths = paths;
        _users = users;
        _logger = logger;
    }

    public Task OnEvent(AuthenticationResultEventArgs eventArgs)
    {
        var user = eventArgs.User;
        var session = eventArgs.SessionInfo;
        // Without both a user and a session, nothing is recorded and no mail is sent.
        if (user is null || session is null)
        {
            return Task.CompletedTask;
        }

        // Format "N" gives 32 hex digits without hyphens, used as the per-user key in the store.
        var userId = user.Id.ToString("N");
        var deviceId = session.DeviceId;
        var ip = session.RemoteEndPoint;
        // When IpKey returns null, the address check is skipped and only a new device can lead to
        // an alert.
        var ipKey = MailStore.IpKey(ip);

        string reason = MailStore.Update(_paths, data =>
        {
            // The device is noted first, so it is recorded even when the address alone triggers
            // the alert; an empty or missing device id is never noted.
            bool newDevice = !string.IsNullOrEmpty(deviceId) && MailStore.NoteDevice(data, userId, deviceId);
            // With IgnoreLocal set and a local address, both alerts are suppressed, but address
            // and device are still noted.
            bool local = data.LoginAlert.IgnoreLocal && MailStore.IsLocalIp(ip);
            // NoteIp runs before the local test, so a local address is still remembered. When
            // NoteIp reports true for an address that is not local, the address reason is returned
            // ahead of any device reason.
            if (ipKey is not null && MailStore.NoteIp(data, userId, ipKey, DateTime.UtcNow) && !local)
            {
                return "Die Adresse war für dein Konto bisher nicht bekannt.";
            }

            // A new device alone alerts only with AlsoNewDevice set: a known address plus a new
            // phone gives null when that setting is off.
            if (newDevice && data.LoginAlert.AlsoNewDevice && !local)
            {
                return "Das Gerät war für dein Konto bisher nicht bekannt.";
            }

            return null;
        });

        if (reason is null)
        {
            return Task.CompletedTask;
        }

        _logger.LogInformation("Better-Jellyfin: {User} hat sich von einer unbekannten Adresse oder einem neuen Gerät angemeldet", user.Name);
        var details = new Dictionary<string, string>
        {
            ["device"] = ((session.DeviceName ?? string.Empty) + " (" + (session.Client ?? string.Empty) + ")").Trim(),
            ["ip"] = ip ?? string.Empty,
            ["reason"] = reason
        };
        // The same details go to the user and to the admins, under different message kinds.
        MailCenter.NotifyUser(_paths, user.Id, user.Name ?? string.Empty, "unusualActivity", details, _logger);
        MailCenter.NotifyAdmins(_paths, _users, user.Name ?? string.Empty, "adminNewDevice", details, _logger);
        return Task.CompletedTask;
    }
}
