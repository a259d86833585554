/*
 * Adds two wishlist actions. One is admin-only: it resolves a reported issue through the issue's
 * Radarr/Sonarr target, either by grabbing a chosen release or by deleting the old file and
 * starting a search, then stores a reply on the issue. The other returns board status notes per
 * wish, first adding the caller to the Seen list of every matching wish. Both read and write the
 * file-backed stores through _paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api
{
    /// <summary>
    /// Wunschliste: alle Nutzer können Filme und Serien wünschen, die es noch nicht gibt. Admins holen sie per Klick über Radarr oder Sonarr.
    /// </summary>
    public partial class WishlistController : ControllerBase
    {
        /// <summary>
        /// Gemeldetes Problem beheben: gewähltes Release holen oder die alte Datei löschen und neu suchen lassen.
        /// </summary>
        [HttpPost("Issues/{id}/Redownload")]
        public async Task<ActionResult<object>> Redownload([FromRoute] string id, [FromBody] IssueRedownloadBody body, CancellationToken token)
        {
            var me = Me();
            if (me == null || !me.Admin)
            {
                return Forbid();
            }

            // Shared issues are refused like missing ones, with status 200 and saved=false instead
            // of an error status.
            WishIssue? issue = WishIssueStore.Read(_paths).Find((x) => x.Id == id);
            if (issue == null || issue.Shared)
            {
                return new { saved = false, message = "Diese Meldung gibt es nicht oder der Titel kommt von einer anderen Instanz." };
            }

            try
            {
                var target = await IssueTarget(issue, token).ConfigureAwait(false);
                if (target == null)
                {
                    return new { saved = false, message = "Radarr oder Sonarr kennt diesen Titel nicht." };
                }

                // fileId can be null, and then no file is deleted on either path.
                var (api, arrId, season, fileId) = target.Value;
                string note;
                // A specific release is grabbed only when both Guid and IndexerId are given. If
                // only one is given, the delete-and-search path runs instead.
                if (!string.IsNullOrEmpty(body.Guid) && body.IndexerId is int indexer)
                {
                    await api.GrabAsync(body.Guid, indexer, token).ConfigureAwait(false);
                    // The old file is deleted only after the grab call returns, and not at all
                    // when KeepOld is set.
                    if (!body.KeepOld && fileId is int oldFile)
                    {
                        await api.DeleteFileAsync(oldFile, token).ConfigureAwait(false);
                    }

                    string title = (body.Title ?? string.Empty).Trim();
                    // The title is capped at 150 characters, so a 200-character title keeps its
                    // first 150. A blank title leaves just the base text.
                    note = "Neues Release wird geladen" + (title.Length > 0 ? ": " + (title.Length <= 150 ? title : title.Substring(0, 150)) : string.Empty);
                }
                else
                {
                    // Ohne gewähltes Release: alte Datei weg, Radarr/Sonarr sucht selbst.
                    if (fileId is int oldFile)
                    {
                        await api.DeleteFileAsync(oldFile, token).ConfigureAwait(false);
                    }

                    await api.SearchOneAsync(arrId, season, token).ConfigureAwait(false);
                    note = "Alte Datei entfernt, es wird automatisch nach einem anderen Release gesucht";
                }

                // The issue is looked up again by id inside the update callback. If it is gone by
                // then, the reply is skipped without an error.
                WishIssueStore.Update(_paths, (issues) =>
                {
                    WishIssue? hit = issues.Find((x) => x.Id == id);
                    if (hit != null)
                    {
                        hit.Reply = note;
                        hit.ReplyBy = me.Name;
                    }

                    return 0;
                });
                return new { saved = true, message = note + "." };
            }
            catch (ArrException e)
            {
                // Only ArrException becomes a message. Other exceptions propagate.
                return new { saved = false, message = e.Message };
            }
        }

        /// <summary>
        /// Stand aus Radarr/Sonarr zu jedem sichtbaren Wunsch.
        /// </summary>
        [HttpGet("Notes")]
        public async Task<ActionResult<object>> Notes(CancellationToken token)
        {
            var me = Me();
            if (me == null)
            {
                return Unauthorized();
            }

            // The response reflects live state and the call changes Seen, so it must not be
            // cached.
            Response.Headers.CacheControl = "no-store";
            ArrSettings arr = ArrStore.Read(_paths);
            // With no enabled instance, an empty object is returned and Seen is left untouched.
            if (!arr.Radarr.Concat(arr.Sonarr).Concat(arr.Lidarr).Any((s) => s.Enabled))
            {
                return new Dictionary<string, object>();
            }

            Dictionary<string, BoardItem> board = await BoardNotesAsync(token).ConfigureAwait(false);
            // This read-only check runs first, so the store is written only when there is
            // something to mark. It covers all wishes on the board, not only those the caller may
            // read.
            if (WishlistStore.Read(_paths).Items.Any((x) => board.ContainsKey(BoardKey(x)) && !x.Seen.Contains(me.Name)))
            {
                WishlistStore.Update(_paths, (data) =>
                {
                    foreach (WishItem x in data.Items.Where((x) => board.ContainsKey(BoardKey(x)) && !x.Seen.Contains(me.Name)))
                    {
                        // The Contains filter above means each name is added at most once.
                        x.Seen = x.Seen.Append(me.Name).ToArray();
                    }

                    return 0;
                });
            }

            // The list is read again so that rights are checked against the state after the Seen
            // update.
            WishlistData list = WishlistStore.Read(_paths);
            var (read, _) = Rights(list, me);
            var notes = new Dictionary<string, object>();
            // Only wishes the caller may read are returned, keyed by wish id.
            foreach (WishItem item in list.Items.Where((x) => read.Any((r) => r.Id == x.Id)))
            {
                if (board.TryGetValue(BoardKey(item), out BoardItem? entry))
                {
                    notes[item.Id] = new
                    {
                        level = entry.Level,
                        headline = entry.Headline,
                        detail = entry.Detail.Replace(" Du kannst einmalig suchen lassen.", string.Empty, StringComparison.Ordinal),
                    };
                }
            }

            return notes;
        }
    }
}
