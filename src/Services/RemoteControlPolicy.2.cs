/*
 * Decides whether a signed-in user on a device may send a command to a playback session, and
 * returns null to allow it or a German message to show the user. The checks run in a fixed order:
 * protection turned off, same device, signed-in user, shared device, ownership or admin override,
 * and last the owner's own remote-control rule. That rule is read from a per-user JSON file whose
 * path UserSettingsFile builds, and any missing or unreadable part counts as mode "all".
 */
using System.Text.Json;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Database.Implementations.Enums;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Session;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Regeln für den Leitungsschutz.
/// </summary>
public static class RemoteControlPolicy
{
    /// <summary>
    /// <c>null</c>, wenn der Befehl ans Gerät geht – sonst der Text, den der
    /// Zuschauer selbst lesen soll. Das Gerät, auf dem man bedient, wird
    /// überall durchgewunken.
    /// </summary>
    public static string? Deny(User? user, Guid userId, string? deviceId, SessionInfo target, IApplicationPaths paths)
    {
        var settings = Plugin.Instance?.Configuration;
        // Only ProtectRemoteControl is checked here; the Enabled switch is tested by the guard
        // before it calls this method.
        if (settings is null || !settings.ProtectRemoteControl)
        {
            return null;
        }

        // The caller's own device is allowed before any user check; an empty or null device id
        // never counts as a match.
        if (!string.IsNullOrEmpty(deviceId) && string.Equals(deviceId, target.DeviceId, StringComparison.Ordinal))
        {
            return null;
        }

        if (user is null)
        {
            return "Nicht angemeldet.";
        }

        if (target.UserId.Equals(Guid.Empty))
        {
            // Die Wiedergabe hat keinen Eigentümer – ein gemeinsames Gerät.
            // Steuern darf es, wer die Berechtigung für gemeinsame Geräte hat.
            return user.HasPermission(PermissionKind.EnableSharedDeviceControl) ? null : "Gemeinsame Geräte darfst du nicht steuern.";
        }

        // The caller counts as a participant when they own the session or appear among its
        // additional users.
        if (!(target.UserId.Equals(userId)
               || target.AdditionalUsers.Any(u => u.UserId.Equals(userId))))
        {
            return user.HasPermission(PermissionKind.IsAdministrator) && settings.AdminsControlOtherUsers
                ? null
                : "Diese Wiedergabe gehört einem anderen Benutzer.";
        }

        // The rule comes from the session owner's file, even when the caller is one of the
        // additional users.
        var (mode, devices) = ReadRule(paths, target.UserId);
        // Modes are compared case-sensitively, and any value other than none or selected allows
        // the command. Example: with mode selected and devices containing abc, device abc is
        // allowed and device xyz is refused.
        return mode switch
        {
            "none" => "Die Fernsteuerung ist in den persönlichen Einstellungen ausgeschaltet.",
            "selected" when deviceId is null || !devices.Contains(deviceId) => "Dieses Gerät ist nicht zur Steuerung freigegeben.",
            _ => null,
        };
    }

    /// <summary>
    /// Die Einstellungsdatei eines Benutzers – unter der Benutzerkennung ohne Striche.
    /// </summary>
    public static string UserSettingsFile(IApplicationPaths paths, Guid userId)
    {
        // The N format gives the 32 hex digits without hyphens, which becomes the file name.
        return Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "users", userId.ToString("N") + ".json");
    }

    private static (string Mode, HashSet<string> Devices) ReadRule(IApplicationPaths paths, Guid userId)
    {
        var devices = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            var file = UserSettingsFile(paths, userId);
            if (!File.Exists(file))
            {
                // A missing file, a missing or non-object remoteControl entry, a non-string mode
                // and any exception all give mode "all" with no devices.
                return ("all", devices);
            }

            using var document = JsonDocument.Parse(File.ReadAllText(file));
            if (!document.RootElement.TryGetProperty("remoteControl", out var rule) || rule.ValueKind != JsonValueKind.Object)
            {
                return ("all", devices);
            }

            var mode = rule.TryGetProperty("mode", out var modeElement) && modeElement.ValueKind == JsonValueKind.String
                ? modeElement.GetString() ?? "all"
                : "all";
            if (rule.TryGetProperty("devices", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var device in list.EnumerateArray())
                {
                    // Entries that are not strings, or that are empty strings, are skipped.
                    if (device.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(device.GetString()))
                    {
                        devices.Add(device.GetString()!);
                    }
                }
            }

            return (mode, devices);
        }
        catch (Exception)
        {
            return ("all", devices);
        }
    }
}
