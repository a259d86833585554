using System.Text.Json.Serialization;

namespace Jellyfin.Plugin.BetterJellyfin.Services.Media;

/// <summary>A Prowlarr indexer manager.</summary>
public class ProwlarrServer
{
    /// <summary>Gets or sets the id.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Gets or sets the label.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Gets or sets the base URL.</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>Gets or sets the API key.</summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>Whether enough is filled in to talk to it.</summary>
    [JsonIgnore]
    public bool Ready => Url.Length > 0 && ApiKey.Length > 0;
}

/// <summary>Deadlines of the release monitor, in hours or days.</summary>
public class MonitorDeadlines
{
    /// <summary>Gets or sets the hours between two retries after a failed try.</summary>
    public int RetryHours { get; set; } = 24;

    /// <summary>Gets or sets the days until a request is reported unreachable.</summary>
    public int StatusDays { get; set; } = 3;

    /// <summary>Gets or sets the days until a gratis suggestion turns into a warning.</summary>
    public int WarnDays { get; set; } = 7;

    /// <summary>Gets or sets the days until a waiting request is reported as unavailable for a long time.</summary>
    public int LongDays { get; set; } = 14;

    /// <summary>Gets or sets the days between retries once a request is marked as unavailable for a long time.</summary>
    public int LongRetryDays { get; set; } = 7;
}

/// <summary>When a search service last answered.</summary>
public class ServiceSeen
{
    /// <summary>Gets or sets the time of the last attempt, success or not.</summary>
    public DateTime? LastTry { get; set; }

    /// <summary>Gets or sets the time of the last attempt that worked.</summary>
    public DateTime? LastOk { get; set; }

    /// <summary>Gets or sets what it last answered.</summary>
    public string Error { get; set; } = string.Empty;

    /// <summary>Gets or sets the server's own version, if known.</summary>
    public string Version { get; set; } = string.Empty;
}

/// <summary>Settings for the media page.</summary>
public class MediaSettings
{
    /// <summary>Gets or sets a value indicating whether the media page is offered at all.</summary>
    public bool Enabled { get; set; }

    /// <summary>Gets or sets the Prowlarr instances.</summary>
    public List<ProwlarrServer> Prowlarr { get; set; } = [];

    /// <summary>Services the admin has switched off: Sonarr, Radarr, Lidarr or Prowlarr.</summary>
    public List<string> Off { get; set; } = [];

    /// <summary>Gets or sets how often the media page asks for movement while it is open, in seconds.</summary>
    public int PollOpenSeconds { get; set; } = 60;

    /// <summary>Gets or sets how often the server asks on its own, in minutes, while nobody has the page open.</summary>
    public int PollIdleMinutes { get; set; } = 5;

    /// <summary>Gets or sets the deadlines of the release monitor.</summary>
    public MonitorDeadlines Monitor { get; set; } = new();

    /// <summary>Gets or sets the secret a Connections hook must send.</summary>
    public string HookToken { get; set; } = string.Empty;

    /// <summary>Gets or sets when each service answered, written by the monitor, keyed by service.</summary>
    public Dictionary<string, ServiceSeen> Seen { get; set; } = [];

    /// <summary>Gets or sets the translations between Jellyfin's paths and Radarr's, Sonarr's and Lidarr's.</summary>
    public List<PathMap> Paths { get; set; } = [];

    /// <summary>Gets or sets the last test of each service, keyed by service.</summary>
    public Dictionary<string, MediaTest> Tests { get; set; } = [];

    /// <summary>Adds a Prowlarr instance, or changes the one with this id; a null key keeps the stored one.</summary>
    /// <returns>The id, or null when the id to change is not there.</returns>
    public string? SaveProwlarr(string? id, string name, string url, string? key)
    {
        var server = string.IsNullOrEmpty(id) ? null : Prowlarr.FirstOrDefault(p => p.Id == id);
        if (!string.IsNullOrEmpty(id) && server is null) return null;
        if (server is null) Prowlarr.Add(server = new ProwlarrServer());
        server.Name = name;
        server.Url = url;
        if (key is not null) server.ApiKey = key;
        return server.Id;
    }

    /// <summary>Removes a Prowlarr instance with its switch and test.</summary>
    /// <returns>Its name (or address), or null for an unknown id.</returns>
    public string? RemoveProwlarr(string id)
    {
        var server = Prowlarr.FirstOrDefault(p => p.Id == id);
        if (server is null) return null;
        Prowlarr.Remove(server);
        Off.Remove("prowlarr:" + id);
        Tests.Remove("prowlarr:" + id);
        return server.Name.Length > 0 ? server.Name : server.Url;
    }
}

/// <summary>Keeps the media settings.</summary>
public static class MediaStore
{
    /// <summary>
    /// One lock covers every read and write in this process.
    /// </summary>
    private static readonly object Gate = new();

    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>The configuration folder.</summary>
    /// <param name="paths">Jellyfin's paths.</param>
    /// <returns>The folder.</returns>
    internal static string Dir(MediaBrowser.Common.Configuration.IApplicationPaths paths)
        => Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin");

    private static string FileOf(MediaBrowser.Common.Configuration.IApplicationPaths paths)
        => Path.Combine(Dir(paths), "media-settings.json");

    /// <summary>Reads the settings. Missing pieces stay off.</summary>
    /// <param name="paths">Jellyfin's paths.</param>
    /// <returns>The settings.</returns>
    public static MediaSettings Read(MediaBrowser.Common.Configuration.IApplicationPaths paths)
    {
        // Reads take the same lock, so they never run in the middle of an Update from this
        // process.
        lock (Gate)
        {
            return ReadUnlocked(paths);
        }
    }

    /// <summary>Reads, changes and writes the settings in one step, so two writes cannot lose each other.</summary>
    /// <typeparam name="T">What the change produces.</typeparam>
    /// <param name="paths">Jellyfin's paths.</param>
    /// <param name="change">Applied to the current settings.</param>
    /// <returns>Whatever the change produced.</returns>
    public static T Update<T>(MediaBrowser.Common.Configuration.IApplicationPaths paths, Func<MediaSettings, T> change)
    {
        lock (Gate)
        {
            // Read, change and write run under one lock, so concurrent updates cannot overwrite
            // each other. If change throws, nothing is written.
            var settings = ReadUnlocked(paths);
            var outcome = change(settings);
            WriteUnlocked(paths, settings);
            return outcome;
        }
    }

    private static MediaSettings ReadUnlocked(MediaBrowser.Common.Configuration.IApplicationPaths paths)
    {
        var file = FileOf(paths);
        try
        {
            // A missing file, or one holding JSON null, yields defaults.
            var settings = File.Exists(file) ? System.Text.Json.JsonSerializer.Deserialize<MediaSettings>(File.ReadAllText(file), Json) ?? new MediaSettings() : new MediaSettings();
            // The JSON may set collections to null explicitly. They are refilled here so callers
            // never need null checks.
            settings.Prowlarr ??= [];
            settings.Off ??= [];
            settings.Seen ??= [];
            settings.Paths ??= [];
            settings.Tests ??= [];
            settings.Monitor ??= new MonitorDeadlines();
            return settings;
        }
        catch (System.Text.Json.JsonException)
        {
            // A malformed file reads as defaults, and the next Update writes those defaults over
            // it. Other I/O errors propagate.
            return new MediaSettings();
        }
    }

    private static void WriteUnlocked(MediaBrowser.Common.Configuration.IApplicationPaths paths, MediaSettings settings)
    {
        var file = FileOf(paths);
        // The folder may not exist before the first write.
        Directory.CreateDirectory(Dir(paths));

        /* Readable only by Jellyfin, like the other connection settings. */
        var temp = file + ".tmp";
        // The whole file is written beside the target and moved over it, so a reader never sees a
        // half-written file. Access is restricted before the move, so the final path never holds
        // the file with wider access.
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(settings, Json));
        MultiSecrets.Restrict(temp);
        File.Move(temp, file, true);
    }

    /// <summary>Checks values the page sends.</summary>
    /// <param name="pollOpen">Seconds between asks while the page is open.</param>
    /// <param name="pollIdle">Minutes between server-side checks.</param>
    /// <param name="m">The deadlines.</param>
    /// <returns>What is out of range, or null.</returns>
    public static string? Check(int pollOpen, int pollIdle, MonitorDeadlines m)
    {
        // All bounds here are inclusive, and the first failing check decides the message.
        if (pollOpen < 10 || pollOpen > 600)
        {
            return "Die Abfrage bei offener Seite muss zwischen 10 und 600 Sekunden liegen.";
        }

        if (pollIdle < 1 || pollIdle > 120)
        {
            return "Die Abfrage im Hintergrund muss zwischen 1 und 120 Minuten liegen.";
        }

        // RetryHours must be 1–720 and LongRetryDays 1–90. The other deadlines must each be 1–365
        // days.
        if (m.RetryHours < 1 || m.RetryHours > 720 || m.StatusDays < 1 || m.StatusDays > 365 || m.WarnDays < 1 || m.WarnDays > 365 || m.LongDays < 1 || m.LongDays > 365 || m.LongRetryDays < 1 || m.LongRetryDays > 90)
        {
            return "Eine Frist des Release-Monitors liegt außerhalb der erlaubten Werte.";
        }

        // Equal deadlines are allowed. The defaults of 3, 7 and 14 pass, but WarnDays 20 with
        // LongDays 14 fails.
        return m.StatusDays > m.WarnDays || m.WarnDays > m.LongDays ? "Die Fristen müssen aufeinander folgen: Status ≤ Warnung ≤ langfristig nicht verfügbar." : null;
    }
}
