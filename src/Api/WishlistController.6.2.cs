/*
 * Helpers for a wishlist controller: they post messages on wishes, change wish and issue states,
 * build anonymous view objects for board rows and music hits, pick profiles and purge old rejected
 * wishes. Most helpers find an entry by id in the WishlistData items or an issue list, change it
 * in place and stamp Updated with UtcNow. Admin-only writes on wishes are gated by the second
 * element of Rights(data, me). Follow-up work goes back to the caller through out or ref
 * parameters or the unwatch list, not acted on here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Entities.TV;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public partial class WishlistController : ControllerBase
{
    //   Their own wish vs. someone else's: on someone else's wish only an admin may write.
    ActionResult<object> PostMessage(WishlistData data, string id, Caller me, string text, out bool linked)
    {
        // Set before any return, so the NotFound and Forbid paths also report false.
        linked = false;
        var i = data.Items.FirstOrDefault(x => x.Id == id);
        if (i is null)
        {
            return NotFound();
        }
        // Any caller who is not the wish's owner counts as admin and must pass the rights check
        // below.
        var fromAdmin = i.UserId != me.Id;
        if (fromAdmin && !Rights(data, me).Item2)
        {
            return Forbid();
        }
        // Caps the thread at 100: at 100 the oldest is dropped before adding, so the count stays
        // 100.
        if (i.Messages.Count >= 100)
        {
            i.Messages.RemoveAt(0);
        }
        // A wish tied to another instance by target or origin marks the new message Pending, and
        // the caller learns this through linked.
        linked = i.TargetInstance != null || i.OriginInstance != null;
        i.Messages.Add(new WishMessage { Author = me.Name, FromAdmin = fromAdmin, Text = text, Pending = linked });
        i.Updated = DateTime.UtcNow;
        return new ActionResult<object>(new { messages = Messages(i) });
    }

    bool IsAvailable(WishItem i) => FindItem(_library, i) != null;

    object NamedView(WishItem i, Dictionary<string, string> names, bool edit)
    {
        // Replaces the stored name with the current one for that user id, keeping the old name
        // when the id is not in the dictionary; this changes the item itself.
        i.UserName = names.GetValueOrDefault(i.UserId, i.UserName);
        return View(i, edit);
    }

    /// <summary>Set state: open → progress → done or rejected. Admin only.</summary>
    ActionResult<object> SetStatus(WishlistData data, Caller me, string id, WishItem body, ref int? decline)
    {
        // The rights check comes before the lookup, so a non-admin gets Forbid even for an unknown
        // id.
        if (!Rights(data, me).Item2)
        {
            return Forbid();
        }
        var existing = data.Items.FirstOrDefault(x => x.Id == id);
        if (existing == null)
        {
            return NotFound();
        }
        existing.Status = body.Status;
        existing.Reply = Clip(body.Reply, 500);
        existing.HandledBy = me.Name;
        existing.Updated = DateTime.UtcNow;
        // Each call with "rejected" restamps the time, even if the wish was already rejected;
        // every other state clears it.
        existing.RejectedAt = !(body.Status == "rejected") ? null : DateTime.UtcNow;
        existing.KeepOpen = body.Status == "open" || body.Status == "progress";
        if (body.Status is "rejected" or "done")
        {
            existing.ForApproval = false;
        }
        // Only a rejected wish whose Seerr request is still pending and has an id sets decline;
        // otherwise the caller's value is left as it was.
        if (body.Status == "rejected" && existing.SeerrState == "pending" && existing.SeerrRequestId is { } declineId)
        {
            decline = declineId;
        }
        return new ActionResult<object>(View(existing, false));
    }

    /// <summary>
    /// Managers see every issue, others only their own.
    /// </summary>
    IEnumerable<object> IssueViews(IEnumerable<WishIssue> issues, Caller me, bool manage) =>
        issues.Where(i => manage || i.UserId == me.Id).Select(i => IssueView(i, manage));

    static object BoardRow(BoardItem i, Dictionary<string, SabItem> queue, Dictionary<string, double> speeds, bool read, bool canSwitch)
    {
        // Finds the queue entry by download id; null when there is no id or it is not queued, and
        // then percent falls back to the board's own value.
        SabItem? Sab(BoardItem b) => b.DownloadId is { } d && queue.TryGetValue(d, out var s) ? s : null;

        return new
        {
            key = i.Key,
            title = i.Title,
            year = i.Year,
            type = i.Type,
            kind = i.Kind,
            stage = i.Stage,
            level = i.Level,
            headline = i.Headline,
            detail = PublicDetail(i),
            percent = Sab(i) is { } sab ? sab.Percent : i.Percent,
            eta = i.Eta,
            timeLeft = Sab(i)?.TimeLeft,
            sizeLeft = Sab(i)?.SizeLeft,
            speed = i.DownloadId is { } download && speeds.TryGetValue(download, out var speed) ? speed : (double?)null,
            seasons = i.Seasons,
            is4k = i.Is4k,
            user = read ? i.User : null,
            switchable = canSwitch && Switchable(i),
            profile = canSwitch ? i.Profile : null,
        };
    }

    //   Same report again on the same film/episode → added to the open one as a message.
    static bool AddIssue(List<WishIssue> list, Caller me, Guid itemId, string kind, string text, BaseItem item, string title, bool shared)
    {
        // A repeat is the same user, the same item id in "N" format, and an issue still open or
        // working. Trim removes stray colons and spaces, so kind "audio" with empty text gives
        // "audio".
        var wish = list.Find(i => i.UserId == me.Id && i.ItemId == itemId.ToString("N") && (i.Status is "open" or "working"));
        if (wish != null)
        {
            wish.Messages.Add(new WishMessage { Author = me.Name, Text = (IssueKinds.GetValueOrDefault(kind, kind) + ": " + text).Trim(':', ' ') });
            wish.Updated = DateTime.UtcNow;
            return false;
        }
        // Episodes use their series id for the poster when it is set, so the series artwork shows;
        // any other item type is stored as "Movie".
        var episode = item as Episode;
        list.Add(new WishIssue
        {
            UserId = me.Id,
            UserName = me.Name,
            ItemId = itemId.ToString("N"),
            PosterId = (episode != null && episode.SeriesId != Guid.Empty ? episode.SeriesId : item.Id).ToString("N"),
            Title = title.Length > 200 ? title.Substring(0, 200) : title,
            Type = item is Episode ? "Episode" : "Movie",
            Kind = kind,
            Message = text,
            Shared = shared,
        });
        return true;
    }

    static bool OnBoard(WishItem i, Dictionary<string, BoardItem> board) => i.Status == "open" && board.ContainsKey(Key(i));

    static int MarkInProgress(WishlistData data, Dictionary<string, BoardItem> board)
    {
        // Moves exactly the wishes OnBoard would accept; the return value is always 0.
        foreach (var i in data.Items.Where(i => i.Status == "open" && board.ContainsKey(Key(i))))
        {
            i.Status = "progress";
            i.Updated = DateTime.UtcNow;
        }
        return 0;
    }

    static bool Visible(WishItem i, Caller me, bool read) => i.UserId == me.Id | read;

    static object ApplyOptions(WishlistData data, WishOptions options)
    {
        // Stores the options as given, but answers with the view of WishlistStore.OptionsOf(data).
        data.Options = options;
        return OptionsView(WishlistStore.OptionsOf(data));
    }

    static bool AddIssueMessage(List<WishIssue> list, string id, bool manage, Caller me, string text)
    {
        // Managers may write on any issue, others only on their own; FromAdmin is set only when a
        // manager writes on someone else's.
        var issue = list.Find(i => i.Id == id && (manage || i.UserId == me.Id));
        if (issue is null)
        {
            return false;
        }
        issue.Messages.Add(new WishMessage { Author = me.Name, FromAdmin = manage && issue.UserId != me.Id, Text = text.Length > 1000 ? text.Substring(0, 1000) : text });
        issue.Updated = DateTime.UtcNow;
        return true;
    }

    static bool IsDefaultProfile(WishProfile p, WishlistData data) => p.Id == data.DefaultProfile;

    //   Own choice first, then the standard profile if still offered, else the first one.
    static WishProfile? PickProfile(List<WishProfile> list, string mine, WishProfile? standard)
    {
        // With list [A, B], mine "C" and standard B this gives B; with standard null it gives A;
        // an empty list gives null.
        var item = list.FirstOrDefault(p => p.Id == mine);
        if (item == null)
        {
            if (standard == null || !list.Contains(standard))
            {
                return list.FirstOrDefault();
            }
            item = standard;
        }
        return item;
    }

    static bool AllowedBy(ProfileRule rule, WishProfile p) => rule.Allowed.Contains(p.Id);

    static bool SetIssueStatus(List<WishIssue> list, string id, bool manage, Caller me, string status)
    {
        // Since && binds before ||, managers may set any state, while owners may only set "fixed"
        // or "open".
        var issue = list.Find(i => i.Id == id && (manage || i.UserId == me.Id && (status is "fixed" or "open")));
        if (issue is null)
        {
            return false;
        }
        issue.Status = status;
        issue.Updated = DateTime.UtcNow;
        return true;
    }

    static bool WantsReleaseNews(WishItem i, Caller me) => i.UserId == me.Id && i.ReleaseNews;

    //   Only aired seasons with episodes: the wished ones, or all regular ones without a state.
    static bool CountsForSize(SeerrSeason s, WishItem item) =>
        s.Aired
        && (item.Seasons.Count > 0 ? item.Seasons.Contains(s.Number) : s.Number > 0 && s.State == null)
        && s.Episodes > 0;

    /// <summary>
    /// CountsForSize requires Episodes &gt; 0, which is false for a null count, so filtered seasons
    /// have a value here; 10 episodes at 1.5 pass 15 to SizeText.
    /// </summary>
    static object SeasonSize(SeerrSeason s, double perEpisode) =>
        new { season = "Staffel " + s.Number.ToString(), size = SizeText(s.Episodes!.Value * perEpisode) };

    /// <summary>
    /// True when at least one issue matched and was removed.
    /// </summary>
    static bool RemoveIssue(List<WishIssue> list, string id, bool manage, Caller me) =>
        list.RemoveAll(i => i.Id == id && (manage || i.UserId == me.Id)) > 0;

    /// <summary>
    /// A days value of 0 or less turns purging off; with days 30, a wish rejected 31 days ago
    /// qualifies.
    /// </summary>
    static bool RejectedLongAgo(WishItem i, int days, DateTime now) =>
        days > 0 && i.Status == "rejected" && i.RejectedAt is { } at && now - at >= TimeSpan.FromDays(days);

    int PurgeRejected(WishlistData data, int days, DateTime now, List<(int, string, string)> unwatch)
    {
        // Iterates over a copy, so items can be removed from data.Items inside the loop.
        foreach (var i in data.Items.ToList())
        {
            // A rejected wish without a stamp gets now, so its period starts with this run; any
            // other state loses its stamp.
            i.RejectedAt = i.Status == "rejected" ? i.RejectedAt ?? now : null;
            if (RejectedLongAgo(i, days, now))
            {
                data.Items.Remove(i);
                // When Forget returns a first element, it is queued in unwatch for the caller to
                // handle.
                if (Forget(data, i).Item1 is { } gone)
                {
                    unwatch.Add(gone);
                }
                SeerrLog.Add(_paths, "info", i.Title, "Abgelehnter Wunsch nach " + days.ToString() + " Tagen automatisch gelöscht.");
            }
        }
        return 0;
    }

    static bool MatchesArtist(BaseItem n, string type, string? artist)
    {
        // Artist searches and searches without an artist always match.
        if (type == "Artist" || artist == null)
        {
            return true;
        }
        // Matches when the given artist text contains any album artist, ignoring case: "Foo feat.
        // Bar" matches album artist "Bar"; items that are not albums never match.
        return n is MusicAlbum album && album.AlbumArtists.Any(a => artist.Contains(a, StringComparison.OrdinalIgnoreCase));
    }

    object MusicView(MusicHit h, string type) =>
        new
        {
            type,
            title = h.Title,
            year = h.Year,
            id = h.Id,
            artist = h.Artist,
            poster = h.Poster,
            overview = h.Overview,
            library = FindMusic(_library, type, h.Id, h.Title, h.Artist),
        };

    static int StartWork(List<WishIssue> list, string id, Caller me, string note)
    {
        // Finds the issue by id alone; the note becomes both the Action and an admin message with
        // a period added, and 0 is returned whether or not an issue was found.
        var issue = list.Find(i => i.Id == id);
        if (issue != null)
        {
            issue.Status = "working";
            issue.Action = note;
            issue.Updated = DateTime.UtcNow;
            issue.Messages.Add(new WishMessage { Author = me.Name, FromAdmin = true, Text = note + "." });
        }
        return 0;
    }
}
