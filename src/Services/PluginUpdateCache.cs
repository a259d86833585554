using System.Text.Json;
using MediaBrowser.Common.Updates;
using MediaBrowser.Model.Updates;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// An available update of one plugin, with its changelog and source repository.
/// </summary>
/// <param name="Id">The plugin's identifier.</param>
/// <param name="Version">The version offered.</param>
/// <param name="Changelog">The changelog of that version.</param>
/// <param name="Repository">The repository it comes from.</param>
public record UpdateSnapshot(Guid Id, Version Version, string Changelog, string Repository);

/// <summary>
/// Shared cache of the available plugin updates, so the manage page doesn't
/// have to hit the plugin repositories on every call.
/// </summary>
public static class PluginUpdateCache
{
    /// <summary>How long a cached update list stays fresh.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Serializes refreshes, so callers whose caches expire together cause one repository query
    /// rather than one each.
    /// </summary>
    private static readonly SemaphoreSlim Lock = new(1, 1);
    private static List<InstallationInfo> _updates = [];
    private static DateTime _checked = DateTime.MinValue;
    private static string? _error;

    /// <summary>When the cached update list was last fetched.</summary>
    public static DateTime Checked => _checked;

    /// <summary>The error from the last check, or <c>null</c> if it succeeded.</summary>
    public static string? Error => _error;

    /// <summary>
    /// Returns the available updates, refreshing from the repositories when
    /// <paramref name="refresh"/> is set or the cache has expired.
    /// </summary>
    public static async Task<IReadOnlyList<InstallationInfo>> Get(
        IInstallationManager installs,
        bool refresh,
        CancellationToken token)
    {
        // Lock-free fast path. _checked starts at DateTime.MinValue, so the first call always
        // fetches. The list is only replaced, never changed in place, so callers never see it
        // change under them.
        if (!refresh && DateTime.UtcNow - _checked < MaxAge)
        {
            return _updates;
        }

        // The wait sits outside the try, so a cancelled wait never reaches the Release in finally.
        await Lock.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Someone may have refreshed while we waited for the lock.
            if (!refresh && DateTime.UtcNow - _checked < MaxAge)
            {
                return _updates;
            }

            try
            {
                _updates = (await installs.GetAvailablePluginUpdates(token).ConfigureAwait(false)).ToList();
                _error = null;
            }
            catch (Exception e) when (!token.IsCancellationRequested && (e is HttpRequestException or TaskCanceledException or IOException or JsonException or InvalidOperationException))
            {
                // On failure the previous list is kept and returned along with the error.
                _error = "Die Plugin-Repositorys konnten nicht abgefragt werden.";
            }

            // Stamped on failure too, so a failed check is not retried until MaxAge passes unless
            // refresh is set.
            _checked = DateTime.UtcNow;
            return _updates;
        }
        finally
        {
            Lock.Release();
        }
    }

    /// <summary>Drops a plugin from the cached list after it has been handled.</summary>
    public static void Forget(Guid id)
    {
        // Builds a new list instead of removing in place, which keeps the lock-free read in Get
        // valid. An unknown id leaves the contents unchanged.
        _updates = _updates.Where(u => u.Id != id).ToList();
    }
}
