/*
 * Keeps wishes that cross paired instances in step. Each round reads the multi settings and the
 * wish list, and groups the linked wishes by the peer they belong to. For each usable peer it
 * forwards new wishes, fetches the status of open ones, resends changed notes and delivers pending
 * messages. Every result is written back one wish at a time through Change. A semaphore lets only
 * one round run at a time, and Nudge starts an extra round through the most recently constructed
 * service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Wishes between paired instances: MultiWatcher ticks it; a changed wish nudges it so the
/// next round runs at once instead of waiting for the tick. A wish aimed at a peer goes there
/// (Peer/Wish), its status comes back (Peer/WishStatus), and messages marked pending travel to the
/// other side (Peer/WishMessage), towards the peer a wish was sent to or the one it came from.</summary>
public partial class MultiWishService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Set by the constructor, so Nudge reaches the most recently constructed service; while none
    /// exists it stays null and Nudge does nothing.
    /// </summary>
    private static MultiWishService? _current;

    private readonly IApplicationPaths _paths;
    private readonly ILogger<MultiWishService> _logger;
    /// <summary>
    /// Initial and maximum count of 1, so at most one round runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _running = new(1, 1);

    public MultiWishService(IApplicationPaths paths, ILogger<MultiWishService> logger)
    {
        _paths = paths;
        _logger = logger;
        _current = this;
    }

    /// <summary>Runs a round now; a round already running takes the change along or the next tick does.</summary>
    public static void Nudge()
    {
        if (_current is { } service)
        {
            // Fire-and-forget on the thread pool with no cancellation; TickAsync logs failures
            // inside the round itself.
            _ = Task.Run(() => service.TickAsync(CancellationToken.None));
        }
    }

    public async Task TickAsync(CancellationToken token)
    {
        // A zero timeout makes an overlapping round return at once instead of queuing; the release
        // in finally is reached only after the wait succeeded.
        if (!await _running.WaitAsync(0, token).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            var data = MultiStore.Read(_paths);
            // The whole round is skipped when MultiWishRules.MayForwardTo rejects the current
            // settings.
            if (!MultiWishRules.MayForwardTo(data))
            {
                return;
            }

            var now = DateTime.UtcNow;
            // Only wishes with a target or an origin instance take part; purely local wishes are
            // ignored.
            var linked = WishlistStore.Read(_paths).Items.Where(w => w.TargetInstance != null || w.OriginInstance != null).ToList();
            // Keyed by target instance for wishes sent from here and by origin instance for wishes
            // received here, so both directions with one peer are handled in one pass.
            foreach (var group in linked.GroupBy(w => w.TargetInstance ?? w.OriginInstance!))
            {
                var peer = data.Instances.Find(i => i.Id == group.Key);
                // Wishes for an unknown, unpaired, disabled or revoked peer are left untouched
                // until a later round finds the peer usable.
                if (peer == null || !peer.Paired || !peer.Enabled || peer.Revoked)
                {
                    continue;
                }

                var sent = group.Where(w => w.TargetInstance != null).ToList();
                // Takes only wishes the peer has not yet accepted (no RemoteId) whose retry time
                // has come; a null ForwardAfter counts as now.
                foreach (var wish in sent.Where(w => w.RemoteId == null && (w.ForwardAfter ?? now) <= now))
                {
                    var r = await SendAsync(data, peer, "Wish", Forward(wish), token).ConfigureAwait(false);
                    // After a failure the next try waits 5, 10, 20 … minutes, at most six hours.
                    Change(wish.Id, w =>
                    {
                        // Forward sends the local id, so on success the peer knows the wish by
                        // that id and RemoteId is set to it.
                        w.RemoteId = r.Ok ? w.Id : null;
                        // The forward carries the note as it stands now.
                        w.NotePending &= !r.Ok;
                        w.ForwardTries = r.Ok ? 0 : w.ForwardTries + 1;
                        // With n as the try count after the increment, the wait is min(360, 5 <<
                        // min(n-1, 7)) minutes. For example, n = 7 gives 320, and n = 8 gives 5 <<
                        // 7 = 640, which is cut to 360. Because the shift is capped at 7, every
                        // later n gives the same value.
                        w.ForwardAfter = r.Ok ? null : now.AddMinutes(Math.Min(360, 5 << Math.Min(w.ForwardTries - 1, 7)));
                    });
                }

                // Asks only about forwarded wishes that are still open or in progress; finished
                // wishes keep their last known status.
                var asked = sent.Where(w => w.RemoteId != null && w.Status is "open" or "progress").Select(w => w.Id).ToList();
                if (asked.Count > 0
                    && await SendAsync(data, peer, "WishStatus", new MultiWishStatusRequest { Ids = asked }, token).ConfigureAwait(false) is { Ok: true } status)
                {
                    // A null array in the body yields no updates; a malformed body throws, which
                    // ends the whole round through the catch below.
                    foreach (var s in JsonSerializer.Deserialize<List<MultiWishStatus>>(status.Body, Json) ?? [])
                    {
                        // Applies only ids this round asked about and statuses accepted by
                        // MultiWishRules.ValidStatus, so a reply cannot touch other wishes.
                        if (asked.Contains(s.Id) && MultiWishRules.ValidStatus(s.Status))
                        {
                            Change(s.Id, w =>
                            {
                                w.Status = s.Status;
                                // A null reply keeps the reply stored so far.
                                w.Reply = s.Reply ?? w.Reply;
                            });
                        }
                    }
                }

                // Note changes are resent separately for wishes the peer already has; the flag
                // clears only on success, so a failure is retried next round.
                foreach (var wish in sent.Where(w => w.NotePending && w.RemoteId != null))
                {
                    var r = await SendAsync(data, peer, "WishMessage", new MultiWishMessageForward { Id = wish.Id, NoteChanged = true, Note = wish.Note }, token).ConfigureAwait(false);
                    Change(wish.Id, w => w.NotePending &= !r.Ok);
                }

                // A message names the wish by the id it has where it was made.
                foreach (var wish in group.Where(w => w.OriginInstance == null ? w.RemoteId != null : w.OriginWishId != null))
                {
                    foreach (var m in wish.Messages.Where(m => m.Pending))
                    {
                        // Each pending message is sent in its own request, carrying its id, time,
                        // author, admin flag and text.
                        var forward = new MultiWishMessageForward { Id = wish.OriginWishId ?? wish.Id, MessageId = m.Id, At = m.At, Author = m.Author, FromAdmin = m.FromAdmin, Text = m.Text };
                        var r = await SendAsync(data, peer, "WishMessage", forward, token).ConfigureAwait(false);
                        Change(wish.Id, w => w.Messages.Where(x => x.Id == m.Id).ToList().ForEach(x =>
                        {
                            // A network failure keeps the message pending for the next round; any
                            // other failure marks it failed and clears Pending, so it is not sent
                            // again.
                            x.Pending = !r.Ok && r.Kind == "network";
                            x.Failed = !r.Ok && r.Kind != "network";
                        }));
                    }
                }
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "Better-Jellyfin: Wünsche an andere Instanzen konnten nicht abgeglichen werden");
        }
        finally
        {
            _running.Release();
        }
    }

    /// <summary>
    /// Every peer call is a POST of a web-style JSON body to /BetterJellyfin/Multi/Peer/ plus the
    /// route, sent through MultiClient with the current settings.
    /// </summary>
    private Task<MultiResult> SendAsync(MultiData data, MultiInstance peer, string route, object body, CancellationToken token)
        => MultiClient.SendAsync(_paths, data, peer, HttpMethod.Post, "/BetterJellyfin/Multi/Peer/" + route, JsonSerializer.Serialize(body, Json), token);

    /// <summary>
    /// Looks the wish up by id inside WishlistStore.Update and skips a wish that is no longer in
    /// the list; any applied change stamps Updated with the current UTC time.
    /// </summary>
    private void Change(string id, Action<WishItem> change)
        => WishlistStore.Update(_paths, d =>
        {
            if (d.Items.Find(w => w.Id == id) is { } wish)
            {
                change(wish);
                wish.Updated = DateTime.UtcNow;
            }

            return 0;
        });

    /// <summary>
    /// Copies the wish's own content for the peer, including Id, which later serves as RemoteId;
    /// status, reply, messages and linking fields are not sent.
    /// </summary>
    private static MultiWishForward Forward(WishItem w) => new()
    {
        Id = w.Id, Type = w.Type, Title = w.Title, Year = w.Year, Imdb = w.Imdb, Tmdb = w.Tmdb, Tvdb = w.Tvdb, Mbid = w.Mbid,
        Artist = w.Artist, Poster = w.Poster, Overview = w.Overview, Note = w.Note, Languages = w.Languages, Audio = w.Audio,
        Video = w.Video, MusicFormats = w.MusicFormats, Quality = w.Quality, Upgrade = w.Upgrade, AddSeasons = w.AddSeasons,
        Seasons = w.Seasons, UserName = w.UserName,
    };
}
