using System;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Entscheidung, ob der Erreichbarkeitsprüfer eine Benachrichtigung senden soll. Eigene Klasse, weil
/// sie ohne Server und ohne Datei geprüft wird.
/// </summary>
public static class MultiAlerts
{
    /// <summary>
    /// Ab wann eine Zertifikatswarnung kommt.
    /// </summary>
    public static readonly TimeSpan CertificateWarning = TimeSpan.FromDays(14);

    /// <summary>
    /// Liegt die Instanz in einer Wartung?
    /// </summary>
    /// <param name="inst">Die Instanz.</param>
    /// <param name="now">Jetzt, kommt nicht vom Rechner.</param>
    /// <returns>{true} in der Wartung.</returns>
    public static bool InMaintenance(MultiInstance inst, DateTime now)
        => inst.MaintenanceUntil is DateTime until && until > now;

    /// <summary>
    /// Liefert den Benachrichtigungstext, wenn jetzt eine zu senden ist.
    /// </summary>
    /// <param name="inst">Die Instanz, wird verändert.</param>
    /// <param name="now">Jetzt.</param>
    /// <returns>Der Text oder {null}, wenn jetzt nichts zu melden ist, dann ist die Instanz auch schon vorgemerkt.</returns>
    public static string? Decide(MultiInstance inst, DateTime now)
    {
        // A status of "online" clears the offline timer; the recovery notice is sent only if an
        // outage notice went out before, and only once because the flag is reset here.
        if (inst.Status == "online")
        {
            inst.OfflineSince = null;
            if (inst.OutageMailed)
            {
                inst.OutageMailed = false;
                return "Die Instanz ist wieder erreichbar.";
            }
        }
        else if (inst.Status == "offline" && !InMaintenance(inst, now))
        {
            // The first offline check starts the timer; later checks keep the earlier start. With
            // AlertMinutes 10 and a first offline check at 12:00, the notice comes on the first
            // check at or after 12:10.
            var since = inst.OfflineSince ?? now;
            inst.OfflineSince = since;
            if (inst.AlertMinutes > 0
                && !inst.OutageMailed
                && now - since >= TimeSpan.FromMinutes(inst.AlertMinutes))
            {
                inst.OutageMailed = true;
                return "Die Instanz ist seit " + inst.AlertMinutes + " Minuten nicht erreichbar. Letzter Fehler: " + inst.LastError;
            }
        }
        else
        {
            // Any other status, or offline during maintenance, resets timer and flag, so an outage
            // during maintenance never produces a later outage or recovery notice.
            inst.OfflineSince = null;
            inst.OutageMailed = false;
        }

        // Runs even after the status branches; remembering the expiry date sends one warning per
        // certificate, and a renewed certificate with a new date can warn again. AlertMinutes 0
        // silences this warning too.
        if (inst.AlertMinutes > 0 && inst.TlsExpires is DateTime expires && expires - now <= CertificateWarning
            && inst.TlsMailedFor != expires)
        {
            inst.TlsMailedFor = expires;
            return "Das Zertifikat der Instanz läuft am " + expires.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " ab.";
        }

        return null;
    }
}
