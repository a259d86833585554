using System.Text.Json;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>One remote instruction for clients. An empty <see cref="User"/> targets every user.</summary>
public class ClientCommand
{
    /// <summary>Stable identifier of the instruction.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Expected to be one of the values in Kinds.
    /// </summary>
    public string Kind { get; set; } = ClientCommands.Reload;

    /// <summary>
    /// Compared by exact string match against the requesting user.
    /// </summary>
    public string User { get; set; } = string.Empty;

    /// <summary>User that does not receive this instruction.</summary>
    public string Except { get; set; } = string.Empty;
    public string By { get; set; } = string.Empty;
    public DateTime At { get; set; }
}

public class ClientCommandData
{
    public List<ClientCommand> Items { get; set; } = new();
}

/// <summary>
/// A small file-backed queue of client instructions; entries older than <see cref="Keep"/> are dropped.
/// </summary>
public static class ClientCommands
{
    public const string Reload = "reload";
    public const string ClearCache = "clearcache";
    public const string Logout = "logout";

    public static readonly string[] Kinds = { Reload, ClearCache, Logout };
    public static readonly TimeSpan Keep = TimeSpan.FromDays(7);

    /// <summary>Upper bound on stored instructions; the oldest are dropped first.</summary>
    public const int MaxItems = 200;

    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>
    /// Commands live in one JSON file under the plugin's configuration folder.
    /// </summary>
    private static string FileOf(IApplicationPaths paths) =>
        Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "client-commands.json");

    private static ClientCommandData Load(IApplicationPaths paths)
    {
        try
        {
            var file = FileOf(paths);
            return File.Exists(file)
                ? JsonSerializer.Deserialize<ClientCommandData>(File.ReadAllText(file), Json) ?? new ClientCommandData()
                : new ClientCommandData();
        }
        catch (JsonException)
        {
            return new ClientCommandData();
        }
    }

    public static ClientCommandData Read(IApplicationPaths paths)
    {
        lock (Gate)
        {
            return Load(paths);
        }
    }

    /// <summary>
    /// Prunes stale entries, adds one instruction and writes via a temporary file so the stored JSON is never torn.
    /// </summary>
    public static ClientCommand Add(IApplicationPaths paths, ClientCommand command, DateTime utcNow)
    {
        lock (Gate)
        {
            // Load, prune, append and write all happen under one lock so concurrent Add calls
            // cannot lose each other's entries.
            var data = Load(paths);
            Prune(data, utcNow);
            // The server time overwrites any timestamp the caller set.
            command.At = utcNow;
            data.Items.Add(command);
            // Items are kept in insertion order, so removing index 0 drops the oldest; the cap is
            // 200.
            while (data.Items.Count > MaxItems)
            {
                data.Items.RemoveAt(0);
            }

            var file = FileOf(paths);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var temporary = file + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(data, Json));
            // Replacing the file in one move means readers see either the old or the new content,
            // never a partial write.
            File.Move(temporary, file, true);
            return command;
        }
    }

    public static void Prune(ClientCommandData data, DateTime utcNow)
    {
        // An entry exactly seven days old is still kept; only older ones are removed.
        data.Items.RemoveAll(c => utcNow - c.At > Keep);
    }

    /// <summary>Instructions for the given user issued after <paramref name="since"/>, oldest first.</summary>
    public static List<ClientCommand> For(ClientCommandData data, string user, DateTime since, DateTime utcNow)
    {
        return data.Items
            .Where(c => c.At > since && utcNow - c.At <= Keep)
            .Where(c => (c.User.Length == 0 || c.User == user) && c.Except != user)
            .OrderBy(c => c.At)
            .ToList();
    }
}
