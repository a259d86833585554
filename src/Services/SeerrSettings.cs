using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Verbindung zu Seerr und die Regeln, wie Wünsche dort angefragt werden.</summary>
public class SeerrSettings
{
    /// <summary>Adresse von Seerr, ohne /api/v1.</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>API-Schlüssel von Seerr.</summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>Ob Adresse und Schlüssel stehen.</summary>
    [JsonIgnore]
    public bool Ready => Url.Length > 0 && ApiKey.Length > 0;

    /// <summary>Wünsche gehen ohne Freigabe an Seerr.</summary>
    public bool AutoSend { get; set; }

    /// <summary>Ob 4K angefragt werden darf.</summary>
    public bool Use4k { get; set; } = true;

    /// <summary>Anfragen aus Seerr werden als Wünsche übernommen.</summary>
    public bool Import { get; set; } = true;

    /// <summary>Die Merklisten werden abgeglichen.</summary>
    public bool SyncWatchlist { get; set; } = true;

    /// <summary>Die Rechte der Seerr-Nutzer gelten.</summary>
    public bool UsePermissions { get; set; } = true;

    /// <summary>Regeln: welche Qualität an welchen Server und welches Profil geht.</summary>
    public List<SeerrRule> Profiles { get; set; } = new();
}

/// <summary>Eine Regel: Qualität und Sorte wählen Server und Profil in Seerr.</summary>
public class SeerrRule
{
    /// <summary>Schlüssel der Qualität; leer = ohne Qualität.</summary>
    public string? Quality { get; set; }

    /// <summary>radarr oder sonarr.</summary>
    public string Kind { get; set; } = "radarr";

    /// <summary>Server-Nummer in Seerr.</summary>
    public int ServerId { get; set; }

    /// <summary>Profil-Nummer auf diesem Server.</summary>
    public int ProfileId { get; set; }

    /// <summary>Ob der Server ein 4K-Server ist.</summary>
    public bool Is4k { get; set; }
}

/// <summary>Stand einer Anfrage in Seerr.</summary>
public sealed record SeerrInfo(string? State, int? RequestId);

/// <summary>Ergebnis eines Aufrufs bei Seerr.</summary>
public sealed record SeerrOutcome(bool Ok, bool Created, string Message, SeerrInfo? Info = null);

/// <summary>Fehler beim Zugriff auf Seerr.</summary>
public sealed class SeerrException : Exception
{
    public SeerrException(string message)
        : base(message)
    {
    }
}

/// <summary>Ablage der Seerr-Einstellungen in seerr.json im Konfigurationsordner der Plugins.</summary>
public static class SeerrStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private static readonly object Gate = new();

    private static string FileOf(IApplicationPaths paths)
        => Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "seerr.json");

    /// <summary>Den Stand holen; fehlt die Datei oder ist sie kaputt: leere Einstellungen.</summary>
    public static SeerrSettings Read(IApplicationPaths paths)
    {
        lock (Gate)
        {
            var file = FileOf(paths);
            try
            {
                return File.Exists(file)
                    ? JsonSerializer.Deserialize<SeerrSettings>(File.ReadAllText(file), Json) ?? new SeerrSettings()
                    : new SeerrSettings();
            }
            catch (JsonException)
            {
                return new SeerrSettings();
            }
        }
    }

    /// <summary>Den Stand festschreiben: erst in eine Zwischendatei, dann tauschen.</summary>
    public static void Write(IApplicationPaths paths, SeerrSettings settings)
    {
        lock (Gate)
        {
            var file = FileOf(paths);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var temp = file + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json));
            // Der API-Schlüssel steht in der Datei – nur der Serverdienst darf sie lesen.
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }

            File.Move(temp, file, overwrite: true);
        }
    }
}
