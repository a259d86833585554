using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Jellyfin.Data;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Database.Implementations.Enums;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Session;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    /// <summary>
    /// Wer welche Wiedergabe steuern darf. Die Regel liegt bei jedem Benutzer in den
    /// persönlichen Einstellungen. Ohne Angabe bleibt alles wie bisher.
    /// </summary>
    public static class RemoteControlPolicy
    {
        /// <summary>Der Grund, der dem Anfragenden angezeigt wird; <c>null</c> erlaubt.</summary>
        public static string? Deny(User? user, System.Guid userId, string? deviceId, SessionInfo target, IApplicationPaths paths)
        {
            // The checks run in a fixed order: own device, missing user, shared session, foreign
            // session, and finally the owner's personal rule.
            var cfg = Plugin.Instance?.Configuration;
            if (cfg is null || !cfg.ProtectRemoteControl)
                return null;
            // Befehle eines Geräts an die eigene Sitzung bleiben immer erlaubt.
            if (!string.IsNullOrEmpty(deviceId) && string.Equals(deviceId, target.DeviceId, StringComparison.Ordinal))
                return null;

            // A device sending to its own session is allowed before this check, even without a
            // resolved user.
            if (user is null)
                return "Nicht angemeldet.";

            // Sitzungen ohne Benutzer (gemeinsame Geräte) darf nur steuern, wer gemeinsame
            // Geräte steuern darf.
            if (target.UserId.Equals(System.Guid.Empty))
                return user.HasPermission(PermissionKind.EnableSharedDeviceControl)
                    ? null
                    : "Gemeinsame Geräte darfst du nicht steuern.";

            // Eigene Wiedergabe – auch das eines mitschauenden (zweiten) Benutzers.
            if (!target.UserId.Equals(userId)
                && !target.AdditionalUsers.Any(u => u.UserId.Equals(userId)))
            {
                // An admin can control other users only with both the administrator permission and
                // AdminsControlOtherUsers enabled.
                return user.HasPermission(PermissionKind.IsAdministrator) && cfg.AdminsControlOtherUsers
                    ? null
                    : "Diese Wiedergabe gehört einem anderen Benutzer.";
            }

            // At this point the requester owns the session or watches along in it, and the owner's
            // rule applies.
            var (mode, devices) = ReadRule(paths, target.UserId);
            // Modes are compared case-sensitively. A mode other than "none" or "selected" allows
            // control, as does a missing rule. With "selected", a request without a device id is
            // refused.
            return mode switch
            {
                "none" => "Die Fernsteuerung ist in den persönlichen Einstellungen ausgeschaltet.",
                "selected" when deviceId is null || !devices.Contains(deviceId)
                    => "Dieses Gerät ist nicht zur Steuerung freigegeben.",
                _ => null,
            };
        }

        /// <summary>
        /// Liest die Regel aus den persönlichen Einstellungen des Benutzers; ohne lesbare
        /// Angabe gilt <c>all</c>.
        /// </summary>
        private static (string Mode, HashSet<string> Devices) ReadRule(IApplicationPaths paths, System.Guid userId)
        {
            var devices = new HashSet<string>(System.StringComparer.Ordinal);
            try
            {
                // This path must stay identical to UserSettingsFile.
                var file = Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "users",
                    userId.ToString("N") + ".json");
                // A missing file, missing or non-object "remoteControl", or unreadable JSON all
                // mean "all".
                if (!File.Exists(file))
                    return ("all", devices);

                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                if (!doc.RootElement.TryGetProperty("remoteControl", out var node) || node.ValueKind != JsonValueKind.Object)
                    return ("all", devices);
                var mode = node.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() ?? "all" : "all";
                // Empty and non-string device entries are ignored, and ids are matched exactly as
                // stored.
                if (node.TryGetProperty("devices", out var list) && list.ValueKind == JsonValueKind.Array)
                    foreach (var d in list.EnumerateArray())
                        if (d.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(d.GetString()))
                            devices.Add(d.GetString()!);
                return (mode, devices);
            }
            catch (Exception)
            {
                return ("all", devices);
            }
        }

        public static string UserSettingsFile(IApplicationPaths paths, System.Guid userId)
            => Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "users", userId.ToString("N") + ".json");
    }
}
