using System.Collections.Concurrent;
using System.Text.Json;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Persistent log of plugin updates, written to a file of our own so that an outcome stays
/// visible after the installation operation itself is gone.
///
/// <para>
/// In-flight installations are tracked in memory. One with no result inside
/// <see cref="InstallTimeout"/> is no longer reported as installing.
/// </para>
/// </summary>
public static class PluginUpdateLog
{
    /// <summary>How many entries the file keeps. Oldest are dropped past this.</summary>
    public const int MaxEntries = 60;

    /// <summary>
    /// How long an installation may go without reporting an outcome before it is no longer
    /// shown as running.
    /// </summary>
    public static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(15);

    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    // Progress is transient and not persisted, so the log holds only outcomes.
    private static readonly ConcurrentDictionary<Guid, PluginInstalling> Running = new();

    private static string FileOf(IApplicationPaths paths) =>
        Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "pluginupdates.json");

    /// <summary>Entries on disk. An absent, empty or unreadable file is an empty log.</summary>
    public static List<PluginUpdateEntry> Read(IApplicationPaths paths)
    {
        lock (Gate)
        {
            try
            {
                var f = FileOf(paths);
                // A file holding JSON null deserializes to null, which is mapped to an empty list.
                return File.Exists(f)
                    ? JsonSerializer.Deserialize<List<PluginUpdateEntry>>(File.ReadAllText(f)) ?? new()
                    : new();
            }
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
            {
                return new();
            }
        }
    }

    /// <summary>Record an event.</summary>
    public static void Add(IApplicationPaths paths, PluginUpdateEntry entry)
    {
        // Holding Gate across Read and the write keeps two concurrent Adds from each appending to
        // the same old list and losing one entry. Read takes the same lock again, which a Monitor
        // lock allows on one thread.
        lock (Gate)
        {
            var all = Read(paths);
            all = Append(all, entry);

            try
            {
                var f = FileOf(paths);
                Directory.CreateDirectory(Path.GetDirectoryName(f)!);

                // Stage then move, so a reader never observes a half-written file.
                var tmp = f + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(all, Json));
                // Overwriting the target in one move replaces the whole file at once; the tmp file
                // is left behind if the write fails.
                File.Move(tmp, f, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The log is best-effort; the update itself already happened.
            }
        }
    }

    /// <summary>The new entry first, then the rest newest first, trimmed to <see cref="MaxEntries"/>.</summary>
    public static List<PluginUpdateEntry> Append(List<PluginUpdateEntry> list, PluginUpdateEntry entry)
    {
        // The new entry always leads, even if older by timestamp; the rest are sorted by time and
        // cut to MaxEntries - 1 so the total never exceeds MaxEntries.
        var all = new List<PluginUpdateEntry>(list.Count + 1) { entry };
        all.AddRange(list.OrderByDescending(e => e.Time).Take(MaxEntries - 1));
        return all;
    }

    /// <summary>Note that an installation has begun.</summary>
    public static void Started(MediaBrowser.Model.Updates.InstallationInfo info, DateTime now) =>
        Running[info.Id] = new(info.Id, info.Name ?? string.Empty, info.Version?.ToString() ?? string.Empty, now);

    /// <summary>The installation has reported its outcome — success or failure — and is no longer "installing".</summary>
    public static void Finished(Guid id) => Running.TryRemove(id, out _);

    /// <summary>
    /// Still-running operations, oldest first; anything past <see cref="InstallTimeout"/> is dropped.
    /// </summary>
    public static IReadOnlyList<PluginInstalling> Current(DateTime now)
    {
        // Iterating a ConcurrentDictionary while removing from it does not throw; Started or
        // Finished may run meanwhile, and an entry they touch may or may not be seen on this pass.
        foreach (var op in Running.Values)
        {
            if (now - op.Started > InstallTimeout)
            {
                // Expiry happens only when Current is called; nothing else removes a stale entry
                // from Running.
                Running.TryRemove(op.Id, out _);
            }
        }

        return Running.Values.OrderBy(x => x.Started).ToList();
    }

    /// <summary>Forget every in-flight install.</summary>
    public static void ClearRunning() => Running.Clear();

    /// <summary>
    /// Pure projection of plugin state into rows. No wall clock, no server handle.
    /// </summary>
    public static List<PluginRow> Rows(
        IEnumerable<PluginSnapshot> installed,
        IEnumerable<UpdateSnapshot> updates,
        IEnumerable<Guid> installing)
    {
        var inst = installing.ToHashSet();
        // Several offers for one plugin collapse to the highest version, so a plugin never gets
        // more than one offered update.
        var upds = updates.GroupBy(u => u.Id).ToDictionary(g => g.Key, g => g.OrderByDescending(u => u.Version).First());

        var rows = new List<PluginRow>();
        // Grouping by Id gives one row per plugin however many builds of it are on disk.
        foreach (var g in installed.GroupBy(p => p.Id))
        {
            var list = g.OrderByDescending(p => p.Version).ToList();

            // The active build is the plugin we report; failing that, any build that is
            // neither deleted nor superseded, and failing that, the newest.
            var live = list.FirstOrDefault(p => p.Status == MediaBrowser.Model.Plugins.PluginStatus.Active)
                    ?? list.FirstOrDefault(p => p.Status is not (
                        MediaBrowser.Model.Plugins.PluginStatus.Deleted or
                        MediaBrowser.Model.Plugins.PluginStatus.Superceded))
                    ?? list[0];

            // list is sorted newest first, so this picks the newest build above live, not the
            // nearest one.
            var staged = list.FirstOrDefault(
                p => p.Version > live.Version &&
                     // A newer build that is active or awaiting a restart is a pending update.
                     p.Status is MediaBrowser.Model.Plugins.PluginStatus.Active
                              or MediaBrowser.Model.Plugins.PluginStatus.Restart);

            // A staged build implies a restart even when no build carries the Restart flag or
            // status.
            var restart = list.Any(p => p.RestartRequired || p.Status == MediaBrowser.Model.Plugins.PluginStatus.Restart)
                          || staged != null;

            // An offered update counts only if it is newer than what a restart would load.
            upds.TryGetValue(g.Key, out var update);
            // With a staged build at 2.0 and an offer of 2.0, the offer is dropped; an offer of
            // 2.1 stays.
            if (update != null && update.Version <= (staged?.Version ?? live.Version))
            {
                update = null;
            }

            rows.Add(new(
                g.Key,
                live.Name,
                live.Version.ToString(),
                live.Status.ToString(),
                AutoUpdate:      live.AutoUpdate,
                RestartPending: restart,
                PendingVersion: staged?.Version.ToString(),
                UpdateVersion:  update?.Version.ToString(),
                UpdateChangelog: update?.Changelog,
                Repository:     update?.Repository,
                Installing:     inst.Contains(g.Key)));
        }

        // true sorts before false under descending order, so in-flight, then updatable, then
        // restart-owed rows come first, with name as the final tie-break.
        return rows
            .OrderByDescending(r => r.Installing)                 // happening now
            .ThenByDescending(r => r.UpdateVersion != null)       // actionable
            .ThenByDescending(r => r.RestartPending)              // awaiting a restart
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static PluginSnapshot Snapshot(MediaBrowser.Common.Plugins.LocalPlugin p) => new(
        p.Id, p.Name, p.Version, p.Manifest?.Status ?? MediaBrowser.Model.Plugins.PluginStatus.Active,
        p.Manifest?.AutoUpdate ?? false, p.RestartRequired);

    public static UpdateSnapshot Snapshot(MediaBrowser.Model.Updates.InstallationInfo i) => new(
        i.Id, i.Version, i.Changelog,
        i.PackageInfo?.Versions?.FirstOrDefault(v => v.VersionNumber == i.Version)?.RepositoryName);
}
