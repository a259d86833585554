/*
 * Records in the user's settings JSON that a resume-list item is hidden or shown again, stored as
 * Unix milliseconds under resumeHidden or resumeShown, keyed by the item id in N format. A lock
 * serializes the read, change and write within the process, and a setting older than the opposite
 * entry is ignored.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Merkt in der persönlichen Einstellungsdatei, welche Einträge der
/// Fortsetzen-Liste verborgen oder wieder gezeigt sind.
/// </summary>
public static class ResumeHiddenStore
{
    private static readonly object Gate = new();

    /// <summary>
    /// Zeichnet den Zustand auf – aber nur, wenn er nicht älter ist als der
    /// gegenteilige Eintrag desselben Titels.
    /// </summary>
    public static void Set(IApplicationPaths paths, Guid user, Guid item, bool hidden, DateTime at)
    {
        // Returns without writing anything while Uninstaller.Running is set.
        if (Uninstaller.Running)
        {
            return;
        }

        lock (Gate)
        {
            var file = RemoteControlPolicy.UserSettingsFile(paths, user);
            JsonObject root;
            try
            {
                // A root that is not a JSON object is replaced by an empty object, which is then
                // written back over the file.
                root = File.Exists(file)
                    ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? new JsonObject()
                    : new JsonObject();
            }
            catch (JsonException)
            {
                // A file that cannot be parsed is left as it is and nothing is recorded.
                return;
            }

            var key = item.ToString("N");
            // The time is marked as UTC, not converted to it, before it becomes Unix milliseconds.
            var at64 = new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
            var primary = hidden ? "resumeHidden" : "resumeShown";
            var other = hidden ? "resumeShown" : "resumeHidden";

            var keep = root[primary] as JsonObject;
            if (keep is null)
            {
                keep = new JsonObject();
                root[primary] = keep;
            }

            var set = root[other] as JsonObject;

            var haveAt = set?[key] is JsonValue a && a.TryGetValue<double>(out var had) ? had : 0d;
            // Example: if the item was shown at 2000 ms, a request to hide it at 1500 ms is
            // ignored, while one at 2000 ms wins. Only the opposite list is compared, so an entry
            // in the same list is overwritten even if it is later.
            if (haveAt > at64)
            {
                return;
            }

            keep[key] = at64;
            set?.Remove(key);

            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, root.ToJsonString());
        }
    }
}
