using System.Collections.Concurrent;
using System.Text.Json;
using MediaBrowser.Common.Configuration;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// One outgoing Discord / Telegram / generic-webhook destination.
/// </summary>
public class PushChannel
{
    /// <summary>Stable identifier.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>One of <c>discord</c>, <c>telegram</c>, <c>webhook</c>.</summary>
    public string Kind { get; set; } = "discord";

    /// <summary>Display name shown in the dashboard.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Off channels are kept around but never sent to.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Webhook URL. Required for <c>discord</c> and <c>webhook</c>.</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>Bot token. Required for <c>telegram</c>.</summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>Chat id. Required for <c>telegram</c>.</summary>
    public string ChatId { get; set; } = string.Empty;

    /// <summary>
    /// Occasions to announce. Empty means all of them, so a newly added
    /// occasion is announced without the dashboard having to list it — and a
    /// saved list is never silently grown by one the user never saw.
    /// </summary>
    public List<string> Events { get; set; } = [];

    /// <summary>When a send was last recorded for this channel.</summary>
    public DateTime? LastSent { get; set; }

    /// <summary>Why the last send failed, or empty if it didn't.</summary>
    public string? LastError { get; set; }
}

/// <summary>
/// A kind of message the plugin can announce, offered in the dashboard as a
/// switch.
/// </summary>
/// <param name="Key">Stable identifier, stored with the channel.</param>
/// <param name="Label">Display name.</param>
/// <param name="Description">What it covers, in a line.</param>
/// <param name="Icon">Emoji shown next to it.</param>
public sealed record PushEvent(string Key, string Label, string Description, string Icon);

/// <summary>
/// Persists the outgoing channels in the plugin's configuration folder.
/// This lives outside the plugin's configuration schema deliberately: the
/// webhook URL and the bot token are secrets, and the configuration page
/// returns whatever it is bound to — here that is only the dispatcher's
/// status, never the credentials.
/// </summary>
public static class PushStore
{
    /// <summary>
    /// One lock covers Read, Write and Mark. Monitor locks are reentrant, so Mark can call Read and
    /// Write while holding it. Its read-modify-write then stays atomic against other callers in
    /// this process.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Named File, which hides System.IO.File inside this class; hence the fully qualified calls
    /// below.
    /// </summary>
    private static string File(IApplicationPaths paths)
        => Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "push.json");

    /// <summary>Reads the configured channels with their secrets decrypted.</summary>
    public static List<PushChannel> Read(IApplicationPaths paths)
    {
        lock (Gate)
        {
            List<PushChannel> list;
            try
            {
                // A missing file, or one holding JSON null, reads as no channels.
                list = !System.IO.File.Exists(File(paths))
                    ? []
                    : JsonSerializer.Deserialize<List<PushChannel>>(System.IO.File.ReadAllText(File(paths)), Json) ?? [];
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
            {
                // An unreadable or corrupt file also reads as no channels instead of throwing. The
                // next Write then replaces it.
                list = [];
            }

            foreach (var channel in list)
            {
                // An empty stored value means no secret was set and skips Unprotect. A null from
                // Unprotect also becomes empty, so one credential never fails the whole read.
                channel.Url = channel.Url.Length > 0 ? MultiSecrets.Unprotect(paths, channel.Url) ?? string.Empty : string.Empty;
                channel.Token = channel.Token.Length > 0 ? MultiSecrets.Unprotect(paths, channel.Token) ?? string.Empty : string.Empty;
            }

            // Every call deserializes fresh objects, so callers can change them without touching
            // the stored file until they Write.
            return list;
        }
    }

    /// <summary>Writes the whole list back, atomically.</summary>
    public static void Write(IApplicationPaths paths, List<PushChannel> list)
    {
        lock (Gate)
        {
            // Secrets are stored through the host's data protection, never as
            // readable text, and the returned copies stay decrypted.
            var toStore = list.Select(c => new PushChannel
            {
                Id = c.Id,
                Kind = c.Kind,
                Name = c.Name,
                Enabled = c.Enabled,
                Url = c.Url.Length > 0 ? MultiSecrets.Protect(paths, c.Url) : string.Empty,
                Token = c.Token.Length > 0 ? MultiSecrets.Protect(paths, c.Token) : string.Empty,
                ChatId = c.ChatId,
                Events = c.Events,
                LastSent = c.LastSent,
                LastError = c.LastError,
            }).ToList();

            // The folder does not exist before the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(File(paths))!);
            var target = File(paths);
            var tmp = target + ".tmp";
            // The data is written beside the target and then moved over it. A failed write leaves
            // the previous file intact, and Read never sees half a file.
            System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(toStore, Json));
            System.IO.File.Move(tmp, target, true);
        }
    }

    /// <summary>Records the outcome of a send so the dashboard can show it.</summary>
    public static void Mark(IApplicationPaths paths, string id, string? error)
    {
        lock (Gate)
        {
            // The lock is held across Read and Write, so two concurrent Marks can't each rewrite
            // the file from the same stale copy.
            var list = Read(paths);
            var channel = list.Find(c => c.Id == id);
            if (channel == null)
            {
                // An unknown id writes nothing.
                return;
            }

            // Stamped on failure too. A null error clears the one left by an earlier send.
            channel.LastSent = DateTime.UtcNow;
            channel.LastError = error;
            Write(paths, list);
        }
    }
}
