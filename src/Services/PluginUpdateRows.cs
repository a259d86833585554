using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Plugin state as the projection consumes it — no server handle.</summary>
public record PluginSnapshot(
    Guid Id,
    string Name,
    Version Version,
    MediaBrowser.Model.Plugins.PluginStatus Status,
    bool AutoUpdate,
    bool RestartRequired);

/// <summary>A package available in some repository, with its publisher.</summary>
public record UpdateSnapshot(Guid Id, Version Version, string? Changelog, string? Repository);

/// <summary>An installation that has started and not yet reported an outcome.</summary>
public record PluginInstalling(Guid Id, string Name, string Version, DateTime Started);

/// <summary>
/// One row of the Plugins view, computed in <see cref="PluginUpdateLog.Rows"/>. An older
/// build is never a row of its own.
/// </summary>
public record PluginRow(
    Guid   Id,
    string Name,
    string Version,            // the build reported as running
    string Status,             // its PluginStatus
    bool   AutoUpdate,
    bool   RestartPending,     // a restart is owed for this plugin
    string? PendingVersion,    // …and this is the version a restart would load
    string? UpdateVersion,     // a repository offers something newer still than that
    string? UpdateChangelog,   // …and what changed, when the repository said
    string? Repository,        // …and who offered it
    bool   Installing);        // an installation is in flight for this GUID
