using System;
using System.IO;
using System.Text.Json;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Ablage der Arr-Einstellungen in einer eigenen Datei im Konfigurationsordner der Plugins.
/// </summary>
public static class ArrStore
{
    /// <summary>
    /// Camel-case names and indentation apply to both reading and writing, so the file keys must
    /// stay camel-case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>
    /// One lock for Read and Write, so a read never sees a file in the middle of being replaced
    /// within this process.
    /// </summary>
    private static readonly object Gate = new();

    private static string FileOf(MediaBrowser.Common.Configuration.IApplicationPaths paths)
        => Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "arr.json");

    /// <summary>Den Stand holen; fehlt die Datei oder ist sie kaputt: leere Reihe.</summary>
    public static ArrSettings Read(MediaBrowser.Common.Configuration.IApplicationPaths paths)
    {
        lock (Gate)
        {
            var file = FileOf(paths);
            try
            {
                // A missing file, or JSON that is literally null, gives a fresh empty set.
                var settings = File.Exists(file)
                    ? JsonSerializer.Deserialize<ArrSettings>(File.ReadAllText(file), Json) ?? new ArrSettings()
                    : new ArrSettings();
                // Die Schlüssel liegen verschlüsselt in der Datei; ein älterer Klartext-Schlüssel bleibt, wie er ist.
                foreach (var s in settings.Radarr.Concat(settings.Sonarr).Concat(settings.Lidarr))
                    s.ApiKey = MultiSecrets.Unprotect(paths, s.ApiKey) ?? s.ApiKey;
                return settings;
            }
            catch (JsonException)
            {
                // Broken JSON gives empty settings; I/O errors are not caught here and reach the
                // caller.
                return new ArrSettings();
            }
        }
    }

    /// <summary>Den Stand festschreiben.</summary>
    public static void Write(MediaBrowser.Common.Configuration.IApplicationPaths paths, ArrSettings settings)
    {
        lock (Gate)
        {
            var file = FileOf(paths);
            // The plugin's subfolder may not exist yet on the first save.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);

            // Erst wegschreiben, dann tauschen: eine halb geschriebene Datei bleibt so aus.
            var temp = file + ".tmp";
            var stored = JsonSerializer.Deserialize<ArrSettings>(JsonSerializer.Serialize(settings, Json), Json)!;
            foreach (var s in stored.Radarr.Concat(stored.Sonarr).Concat(stored.Lidarr).Where(s => s.ApiKey.Length > 0))
                s.ApiKey = MultiSecrets.Protect(paths, s.ApiKey);
            File.WriteAllText(temp, JsonSerializer.Serialize(stored, Json));

            // Der Zugangschlüssel steht in der Datei – nur der Serverdienst darf sie lesen.
            if (!OperatingSystem.IsWindows())
            {
                // The permissions are set on the temp file before the move, so the final file
                // never exists with wider rights.
                File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }

            // The move replaces the old file in one step, so a reader sees either the old content
            // or the new content.
            File.Move(temp, file, overwrite: true);
        }
    }
}
