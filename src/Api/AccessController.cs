/*
 * Serves admin-only HTTP endpoints that read and write a per-user access profile holding a mode,
 * chosen library ids and chosen item ids, kept in AccessStore under the user's Guid formatted by
 * Key. Get combines the stored profile with the sorted library list and a fixed "livetv" row, and
 * turns each stored item id into a display card through Card, which uses NameOf and KindOf. Save
 * filters the submitted items and snapshots the user's folder policy when a non-off mode is saved
 * to a profile that AccessStore.Active does not report. It then writes the profile, applies a
 * patched policy and answers with Get's result. Search and Children feed the item picker with
 * cards for matches or for a parent's seasons, albums or tracks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jellyfin.Data;
using Jellyfin.Data.Enums;
using Jellyfin.Database.Implementations.Enums;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Controller.Library;
using Microsoft.AspNetCore.Authorization;
using MediaBrowser.Model.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Request body for Save; null lists count as empty, and Mode is ignored in favour of "off" when
/// LocalUserController.KeepRestricted returns true for the user's admin flag.
/// </summary>
public class AccessInput
{
    public string? Mode { get; set; }
    public List<string>? Libraries { get; set; }
    public List<string>? Items { get; set; }
}

[ApiController]
[Authorize(Policy = "RequiresElevation")]
[Route("BetterJellyfin/Access")]
public class AccessController : ControllerBase
{
    /// <summary>
    /// Kinds for the main name search; Search adds a second query of up to 12 Audio items on top of
    /// the 40 this list may return.
    /// </summary>
    private static readonly BaseItemKind[] Searchable =
    {
        BaseItemKind.Movie, BaseItemKind.BoxSet, BaseItemKind.Playlist, BaseItemKind.AudioBook,
        BaseItemKind.MusicArtist, BaseItemKind.MusicAlbum, BaseItemKind.Audio,
        BaseItemKind.Series, BaseItemKind.Season, BaseItemKind.Episode, BaseItemKind.Book
    };

    private readonly IApplicationPaths _paths;
    private readonly IUserManager _users;
    private readonly ILibraryManager _library;
    private readonly ILogger<AccessController> _logger;

    public AccessController(IApplicationPaths paths, IUserManager users, ILibraryManager library,
        ILogger<AccessController> logger)
    {
        _paths = paths;
        _users = users;
        _library = library;
        _logger = logger;
    }

    /// <summary>
    /// Formats a Guid as 32 hex digits without hyphens; item ids are normalised through this before
    /// storing, whereas library ids are stored exactly as sent.
    /// </summary>
    private static string Key(Guid id) => id.ToString("N");

    /// <summary>
    /// Arms are tried top to bottom, so a type derived from another listed type must sit above it;
    /// any unlisted type falls back to "Medium".
    /// </summary>
    public static string KindOf(BaseItem item) => item switch
    {
        Movie => "Film",
        Series => "Serie",
        Season => "Staffel",
        Episode => "Folge",
        BoxSet => "Sammlung",
        MusicArtist => "Künstler",
        MusicAlbum => "Album",
        AudioBook => "Hörbuch",
        Audio => "Titel",
        Book => "Buch",
        MusicVideo => "Musikvideo",
        LiveTvChannel => "Sender",
        _ => "Medium"
    };

    /// <summary>
    /// Seasons and episodes are prefixed with their series name, tracks get their album in
    /// parentheses and albums their comma-joined artists; everything else gets the year in
    /// parentheses when one is set.
    /// </summary>
    private string NameOf(BaseItem item)
    {
        if (item is Season s)
        {
            return s.SeriesName + " – " + s.Name;
        }

        if (item is Episode e)
        {
            return e.SeriesName + " – " + e.Name;
        }

        // A track without an album falls through to the year rule.
        if (item is Audio a && !string.IsNullOrEmpty(a.Album))
        {
            return a.Name + " (" + a.Album + ")";
        }

        if (item is MusicAlbum alb && alb.AlbumArtists.Count > 0)
        {
            return alb.Name + " – " + string.Join(", ", alb.AlbumArtists);
        }

        // The pattern only matches when ProductionYear has a value; artists and channels never
        // show a year.
        return item.ProductionYear is int y && item is not MusicArtist and not LiveTvChannel
            ? item.Name + " (" + y + ")"
            : item.Name;
    }

    /// <summary>
    /// An unparsable id or an item the library no longer returns yields a placeholder that keeps
    /// the id exactly as given and has no image, so stale stored ids still render.
    /// </summary>
    private object Card(string id)
    {
        var item = Guid.TryParse(id, out var g) ? _library.GetItemById(g) : null;
        if (item == null)
        {
            return new { id, name = "(nicht mehr vorhanden)", kind = "Medium", imageId = (string?)null, hasChildren = false };
        }

        // Wenn ein Cover fehlt, gibt es oft in der Ansicht (Serie, Album) noch
        // ein Cover – das wird statdessen fürs Symbol genommen.
        var img = item;
        // If the fallback lookup returns null or also lacks a primary image, imageId ends up null.
        if (!item.HasImage(ImageType.Primary))
        {
            img = item switch
            {
                Season s => _library.GetItemById(s.SeriesId),
                Episode e => _library.GetItemById(e.SeriesId),
                Audio => item.GetParent(),
                _ => item
            };
        }

        // hasChildren is true for exactly the three kinds that Children can expand.
        return new
        {
            id = Key(item.Id),
            name = NameOf(item),
            kind = KindOf(item),
            imageId = img != null && img.HasImage(ImageType.Primary) ? Key(img.Id) : null,
            hasChildren = item is Series or MusicArtist or MusicAlbum
        };
    }

    /// <summary>
    /// Reads the store on each call; an unknown user gets a fresh default profile that is not
    /// saved.
    /// </summary>
    private AccessProfile ProfileOf(string key)
        => AccessStore.Read(_paths).Users.TryGetValue(key, out var p) ? p : new AccessProfile();

    [HttpGet("Users/{id}")]
    public ActionResult<object> Get([FromRoute] Guid id)
    {
        var user = _users.GetUserById(id);
        if (user == null)
        {
            return NotFound();
        }

        // A user with no stored profile shows defaults and a null changed value.
        var p = ProfileOf(Key(id));

        // Alle Bibliotheken nach Namen, dazu Live-TV als eigener Eintrag.
        var rows = AccessOps.Libraries(_library)
            .OrderBy(f => f.Name)
            .Select(f => new { id = Key(f.Id), name = f.Name, type = f.CollectionType?.ToString() })
            .Cast<object>()
            .ToList();
        // The "livetv" row is appended after the name sort and is not a Guid, so chosen library
        // lists can mix it with real keys.
        rows.Add(new { id = "livetv", name = "Live-TV (alle Sender)", type = "livetv" });

        // temp only reports whether TempStore holds a profile under the same key; each stored item
        // is resolved again here, so deleted items appear as placeholders.
        return new
        {
            name = user.Username,
            admin = user.HasPermission(PermissionKind.IsAdministrator),
            temp = TempStore.Read(_paths).Profiles.ContainsKey(Key(id)),
            mode = p.Mode,
            libraries = rows,
            chosenLibraries = p.Libraries,
            items = p.Items.Select(Card).ToList(),
            changed = p.Changed == default ? (DateTime?)null : p.Changed
        };
    }

    [HttpPost("Users/{id}")]
    public async Task<ActionResult<object>> Save([FromRoute] Guid id, [FromBody] AccessInput input)
    {
        var user = _users.GetUserById(id);
        if (user == null)
        {
            return NotFound();
        }

        var key = Key(id);
        // Admin status can force "off" whatever mode the request sends.
        var mode = LocalUserController.KeepRestricted(user.HasPermission(PermissionKind.IsAdministrator))
            ? "off"
            : AccessOps.NormalizeMode(input.Mode);

        // Nur echte Inhalte zaehlen (Serien, Filme, Alben …) – ein zufaelliger
        // Fremd-Code bleibt aussen vor (gleiche Regel wie beim Anlegen).
        var cleanItems = new List<string>();
        // Keeps only ids that parse, are non-empty, resolve and pass AccessOps.IsMedia; duplicates
        // are compared after Key, so one Guid sent with and without hyphens is stored once.
        foreach (var i in input.Items ?? new List<string>())
        {
            if (Guid.TryParse(i, out var g) && g != Guid.Empty
                && _library.GetItemById(g) is { } x && AccessOps.IsMedia(x))
            {
                var k = Key(g);
                if (!cleanItems.Contains(k))
                {
                    cleanItems.Add(k);
                }
            }
        }

        // Libraries are only de-duplicated as exact strings and are not checked against the
        // library list.
        var libraries = (input.Libraries ?? new List<string>()).Distinct().ToList();
        // The policy is read before the update, so the snapshot below reflects the user's policy
        // before this save applies anything.
        var policy = _users.GetUserDto(user).Policy;

        AccessStore.Update(_paths, d =>
        {
            if (!d.Users.TryGetValue(key, out var p))
            {
                p = new AccessProfile();
                d.Users[key] = p;
            }

            // The snapshot is taken only when the profile is not already active, so repeated saves
            // while active keep the first captured values.
            if (mode != "off" && !AccessStore.Active(p))
            {
                // Ursprungswert festhalten (wird beim Aufheben zurückgegeben).
                p.PrevAllFolders = policy.EnableAllFolders;
                // A null EnabledFolders list is stored as an empty list.
                p.PrevFolders = (policy.EnabledFolders ?? System.Array.Empty<Guid>()).Select(Key).ToList();
            }

            p.Mode = mode;
            p.Libraries = libraries;
            p.Items = cleanItems;
            p.Changed = DateTime.UtcNow;
            return p;
        });

        // A fresh policy is fetched after the store update, patched for this key and applied, then
        // awaited before Get builds the response.
        await _paths.ApplyAccess(Api.AppPolicyPatcher.Apply(_users.GetUserDto(user).Policy, key)).ConfigureAwait(false);
        return Get(id);
    }

    // Suche zum Auswaehlen (Filme, Serien, Alben, Playlists, …).
    [HttpGet("Search")]
    public ActionResult<object> Search([FromQuery] string? q)
    {
        // Terms shorter than two characters after trimming return an empty list without querying;
        // for example " a " becomes "a" and returns nothing.
        var term = (q ?? string.Empty).Trim();
        if (term.Length < 2)
        {
            return new List<object>();
        }

        var byName = _library.GetItemList(new InternalItemsQuery
        {
            SearchTerm = term,
            IncludeItemTypes = Searchable,
            Recursive = true,
            Limit = 40
        });

        // Einzelne Musiktitel kommen als kleinere zweite Suche dazu.
        var tracks = _library.GetItemList(new InternalItemsQuery
        {
            SearchTerm = term,
            IncludeItemTypes = new[] { BaseItemKind.Audio },
            Recursive = true,
            Limit = 12
        });

        // Up to 52 results are concatenated and each one is looked up again by id through Card.
        return byName.Concat(tracks).Select(i => Card(Key(i.Id))).ToList();
    }

    // Auswahl vom Server seiten: ein Artikel aufgeklappt (Serie → Staffeln,
    // Album → Titel) und wer interpretiert (Interpret → Alben).
    [HttpGet("Children")]
    public ActionResult<object> Children([FromQuery] Guid id)
    {
        IEnumerable<BaseItem> rows;
        // An unknown id, or any other kind of item, falls to the default case and returns an empty
        // list.
        switch (_library.GetItemById(id))
        {
            case Series:
                // Only real seasons are returned; seasons without a number sort last through
                // int.MaxValue.
                rows = _library.GetItemList(new InternalItemsQuery
                {
                    ParentId = id, IncludeItemTypes = new[] { BaseItemKind.Season }, IsVirtualItem = false
                }).OrderBy(s => s.IndexNumber ?? int.MaxValue);
                break;
            case MusicArtist:
                // Albums are matched by artist id and ordered newest first; albums without a year
                // count as 0 and come last.
                rows = _library.GetItemList(new InternalItemsQuery
                {
                    IncludeItemTypes = new[] { BaseItemKind.MusicAlbum }, ArtistIds = new[] { id }, Recursive = true
                }).OrderByDescending(a => a.ProductionYear ?? 0);
                break;
            case MusicAlbum:
                // Tracks sort by disc, then track number; a missing number counts as 0 and comes
                // first.
                rows = _library.GetItemList(new InternalItemsQuery
                {
                    ParentId = id, IncludeItemTypes = new[] { BaseItemKind.Audio }, Recursive = true
                }).OrderBy(a => a.ParentIndexNumber ?? 0).ThenBy(a => a.IndexNumber ?? 0);
                break;
            default:
                rows = Array.Empty<BaseItem>();
                break;
        }

        // At most 300 cards are returned.
        return rows.Take(300).Select(i => Card(Key(i.Id))).ToList();
    }
}
