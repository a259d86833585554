/*
 * Stores SABnzbd settings as a JSON file under the plugin configurations path, and defines the
 * exception and record shapes for queue and history status. Read and Write share one lock, so
 * calls within this process don't interleave. API keys go through MultiSecrets: they are protected
 * before writing and unprotected after reading. Write builds a temporary file, restricts it to the
 * owner on non-Windows systems, then moves it over the target.
 */
using System.Text.Json;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// The SABnzbd settings, persisted as JSON in the plugin's own folder (not in plugin config).
/// The file is owner-only on Unix because it holds the API key.
/// </summary>
public static class SabStore
{
    private static readonly object Gate = new();

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private static string FileOf(IApplicationPaths paths)
    {
        return Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "sabnzbd.json");
    }

    public static SabSettings Read(IApplicationPaths paths)
    {
        lock (Gate)
        {
            var file = FileOf(paths);
            try
            {
                if (!File.Exists(file))
                {
                    return new SabSettings();
                }

                // A file containing the JSON literal null deserializes to null, so it falls back
                // to default settings.
                var settings = JsonSerializer.Deserialize<SabSettings>(File.ReadAllText(file), Json) ?? new SabSettings();
                // The keys are stored encrypted; an older plain key stays as it is.
                foreach (var s in settings.All()) s.ApiKey = MultiSecrets.Unprotect(paths, s.ApiKey) ?? s.ApiKey;
                return settings;
            }
            catch (JsonException)
            {
                // Only malformed JSON is swallowed here; I/O or permission errors still propagate
                // to the caller.
                return new SabSettings();
            }
        }
    }

    public static void Write(IApplicationPaths paths, SabSettings settings)
    {
        lock (Gate)
        {
            var file = FileOf(paths);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var tmp = file + ".tmp";
            // Round-tripping through JSON gives a separate copy, so protecting the keys below
            // leaves the caller's settings holding plain keys. Empty keys stay empty.
            var stored = JsonSerializer.Deserialize<SabSettings>(JsonSerializer.Serialize(settings, Json), Json)!;
            foreach (var s in stored.All().Where(s => s.ApiKey.Length > 0)) s.ApiKey = MultiSecrets.Protect(paths, s.ApiKey);
            File.WriteAllText(tmp, JsonSerializer.Serialize(stored, Json));
            if (!OperatingSystem.IsWindows())
            {
                // The mode is set before the move, so the final path never holds a file others can
                // read.
                File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }

            // Overwrite is true, so an existing settings file is replaced.
            File.Move(tmp, file, true);
        }
    }
}

public sealed class SabException : Exception
{
    public SabException(string message)
        : base(message)
    {
    }
}

/// <summary>One active download, flattened to what the card renders.</summary>
public sealed record SabItem(
    string Id,
    string Name,
    string Status,
    double Percent,
    string Size,
    string SizeLeft,
    string TimeLeft,
    string Category);

public sealed record SabDone(
    string Id,
    string Name,
    string Status,
    string Size,
    long Completed,
    string Detail,
    string Error);

public sealed record SabStatus(
    string Version,
    string Status,
    bool Paused,
    double KbPerSec,
    string TimeLeft,
    string SizeLeft,
    double? FreeGb,
    int Count,
    IReadOnlyList<SabItem> Items,
    IReadOnlyList<SabDone> History);
