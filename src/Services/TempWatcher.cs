/*
 * Runs as a hosted background service that checks stored temporary-access profiles once a minute
 * and tracks playback for them. On each tick SweepAsync reads the profile store and, for each
 * profile, removes entries whose user no longer exists, deletes accounts that TempRules marks as
 * due, or ends access when plays are used up or the expiry time has passed. Playback start and
 * completed-stop events update the same store through TempStore.Update. The event handlers stay
 * attached only while ExecuteAsync runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    /// <summary>
    /// Überwacht temporäre Zugänge: beendet abgelaufene und aufgebrauchte, löscht fällige und
    /// zählt begonnene Wiedergaben.
    /// </summary>
    public sealed class TempWatcher : BackgroundService
    {
        private readonly IApplicationPaths _paths;
        private readonly IUserManager _users;
        private readonly ISessionManager _sessions;
        private readonly ILibraryManager _library;
        private readonly ILogger<TempWatcher> _logger;

        public TempWatcher(
            IApplicationPaths paths,
            IUserManager users,
            ISessionManager sessions,
            ILibraryManager library,
            ILogger<TempWatcher> logger)
        {
            _paths = paths;
            _users = users;
            _sessions = sessions;
            _library = library;
            _logger = logger;
        }

        /// <inheritdoc />
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Handlers are attached before the loop and detached in the finally block, so no
            // playback callbacks arrive after the service stops.
            _sessions.PlaybackStart += OnStart;
            _sessions.PlaybackStopped += OnStop;
            try
            {
                using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
                // The first sweep runs one minute after start, not immediately; cancellation ends
                // the wait with OperationCanceledException, which the outer catch absorbs.
                while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
                {
                    // A failed sweep is logged and the loop keeps running; cancellation is
                    // excluded here so it reaches the outer handler and stops the service.
                    try { await SweepAsync().ConfigureAwait(false); }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        _logger.LogWarning(e, "Better-Jellyfin: Temporäre Zugänge konnten nicht geprüft werden");
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                _sessions.PlaybackStart -= OnStart;
                _sessions.PlaybackStopped -= OnStop;
            }
        }

        private async Task SweepAsync()
        {
            var now = DateTime.UtcNow;
            // Copies the profiles into a list first, because the loop itself writes to the store.
            foreach (var p in TempStore.Read(_paths).Profiles.Values.ToList())
            {
                // Profiles with an unparsable UserId are skipped and stay in the store untouched.
                if (!Guid.TryParse(p.UserId, out var uid))
                {
                    continue;
                }

                if (_users.GetUserById(uid) is null)
                {
                    // Zugang anderweitig gelöscht — Temp-Status aufräumen.
                    TempStore.Update(_paths, d => d.Profiles.Remove(p.UserId));
                    continue;
                }

                // The checks are ordered: a due deletion wins over ending. Ending for used-up
                // plays needs status "active", and ending for expiry needs EndedReason to be null,
                // so an already ended profile is not ended again on later sweeps.
                if (TempRules.ShouldDelete(p, now))
                {
                    await TempOps.DeleteAsync(_paths, _users, _sessions, uid, _logger).ConfigureAwait(false);
                }
                else if (TempRules.Status(p, now) == "active" && TempRules.PlaysUsedUp(p, now))
                {
                    await TempOps.EndAsync(_paths, _users, _sessions, uid, "plays", _logger).ConfigureAwait(false);
                }
                else if (p.EndedReason is null && p.ExpiresAt is DateTime exp && exp <= now)
                {
                    await TempOps.EndAsync(_paths, _users, _sessions, uid, "expired", _logger).ConfigureAwait(false);
                }
            }
        }

        private void OnStart(object? sender, PlaybackProgressEventArgs e)
        {
            if (e.Item is null)
            {
                return;
            }

            var now = DateTime.UtcNow;
            // The item id is turned into the same key format that Completed and CountStart use.
            var key = TempOps.Key(e.Item.Id);
            foreach (var user in e.Users)
            {
                var uid = TempOps.Key(user.Id);
                // Users without a temporary profile are ignored; only profiles already in the
                // store are counted.
                if (!TempStore.Read(_paths).Profiles.ContainsKey(uid))
                {
                    continue;
                }

                TempStore.Update(_paths, d =>
                {
                    TempRules.CountStart(d.Profiles[uid], key, now);
                    // The lambda's return value is not used by this handler.
                    return 0;
                });
            }
        }

        private void OnStop(object? sender, PlaybackStopEventArgs e)
        {
            // The whole handler is guarded, so a store or library failure is logged instead of
            // propagating into the session manager's event call.
            try
            {
                // Only playbacks that ran to completion are recorded.
                if (e.Item is null || !e.PlayedToCompletion)
                {
                    return;
                }

                var key = TempOps.Key(e.Item.Id);
                foreach (var user in e.Users)
                {
                    var uid = TempOps.Key(user.Id);
                    if (!TempStore.Read(_paths).Profiles.ContainsKey(uid))
                    {
                        continue;
                    }

                    var now = DateTime.UtcNow;
                    TempStore.Update(_paths, d =>
                    {
                        var p = d.Profiles[uid];
                        // Keeps Completed free of duplicates when the same item finishes more than
                        // once.
                        if (!p.Completed.Contains(key))
                        {
                            p.Completed.Add(key);
                        }

                        // MarkWatched gets the profile together with the library leaves that
                        // TempOps resolves for it, and its result becomes the result of Update.
                        return TempRules.MarkWatched(p, TempOps.Leaves(_library, p), now);
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Better-Jellyfin: Wiedergabeende eines temporären Zugangs konnte nicht verarbeitet werden");
            }
        }
    }
}
