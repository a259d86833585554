using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Events.Authentication;
using MediaBrowser.Controller.Library;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Benachrichtigt den Benutzer und die Administratoren, sobald sich ein Benutzer von einer neuen
/// IP-Adresse (oder einem neuen Gerät) anmeldet.
/// </summary>
public class MailOnLogin : IEventConsumer<AuthenticationResultEventArgs>
{
    private readonly IApplicationPaths _paths;
    private readonly IUserManager _users;
    private readonly ILogger<MailOnLogin> _logger;

    /// <summary>
    /// Erzeugt den Event-Konsumenten mit seinen Abhängigkeiten.
    /// </summary>
    public MailOnLogin(IApplicationPaths paths, IUserManager users, ILogger<MailOnLogin> logger)
    {
        _paths = paths;
        _users = users;
        _logger = logger;
    }

    /// <summary>
    /// Verfolgt erfolgreiche Anmeldungen und benachrichtigt bei unbekanntem Ort oder Gerät.
    /// </summary>
    public Task OnEvent(AuthenticationResultEventArgs eventArgs)
    {
        var dto = eventArgs.User;
        var session = eventArgs.SessionInfo;
        // Both the user and the session are needed for the device and address lookup; a failed
        // sign-in without them sends nothing.
        if (dto == null || session == null)
        {
            return Task.CompletedTask;
        }

        // The "N" format gives 32 hex digits without hyphens, so the stored key matches regardless
        // of how the ID was formatted elsewhere.
        var userId = dto.Id.ToString("N");
        var device = session.DeviceId;
        var ip = session.RemoteEndPoint;
        // The key is computed outside the update callback; a null key means the address cannot be
        // tracked, so only the device check can raise an alert.
        var ipKey = MailStore.IpKey(ip);
        // The callback returns the alert reason, or null when nothing is new, so the mails are
        // sent only after the store update has finished.
        var reason = MailStore.Update(_paths, data =>
        {
            // Das Gerät wird immer gemerkt, auch wenn der Ort nicht gilt, und nur gemeldet,
            // sobald der Ort bereits vertraut ist.
            var newDevice = !string.IsNullOrEmpty(device) && MailStore.NoteDevice(data, userId, device);
            // Local addresses are ignored only when the IgnoreLocal setting is on; they are still
            // recorded by NoteIp below.
            var ignored = data.LoginAlert.IgnoreLocal && MailStore.IsLocalIp(ip);
            // NoteIp runs before the ignore check, so an ignored local address is still remembered
            // and will not alert later once IgnoreLocal is turned off.
            if (ipKey != null && MailStore.NoteIp(data, userId, ipKey, DateTime.UtcNow) && !ignored)
            {
                return "Die Adresse war für dein Konto bisher nicht bekannt.";
            }

            // A new device alerts only when AlsoNewDevice is set and the address was already
            // known, so a new address and new device together produce one reason.
            return newDevice && data.LoginAlert.AlsoNewDevice && !ignored
                ? "Das Gerät war für dein Konto bisher nicht bekannt."
                : null;
        });

        if (reason != null)
        {
            _logger.LogInformation("Better-Jellyfin: {User} hat sich von einer unbekannten Adresse oder einem neuen Gerät angemeldet", dto.Name);
            var values = new Dictionary<string, string>
            {
                ["device"] = ((session.DeviceName ?? string.Empty) + " (" + (session.Client ?? string.Empty) + ")").Trim(),
                ["ip"] = ip ?? string.Empty,
                ["reason"] = reason,
            };
            // The user and the administrators receive the same value set, including the reason
            // text written for the user.
            MailCenter.NotifyUser(_paths, dto.Id, dto.Name ?? string.Empty, "unusualActivity", values, _logger);
            MailCenter.NotifyAdmins(_paths, _users, dto.Name ?? string.Empty, "adminNewDevice", values, _logger);
        }

        return Task.CompletedTask;
    }
}
