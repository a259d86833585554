/*
 * Condenses a collection into a display object with poster, backdrop, owned-part count and year
 * span, and defines small record types plus a wishlist item key.
 */
using System.Linq;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public partial class WishlistController : ControllerBase
{
    object FlattenSet(SeerrCollection set)
    {
        // Parts without a year are skipped; if none have one, from and to are both null.
        var years = set.Parts.Where(p => p.Year != null).Select(p => p.Year!.Value).ToList();
        // The poster falls back to the first part that has one, and have counts the parts found in
        // the library by TMDB id.
        return new
        {
            id = set.Id, name = set.Name,
            poster = SeerrApi.PosterUrl(set.PosterPath
                ?? set.Parts.FirstOrDefault(p => p.PosterPath != null)?.PosterPath),
            backdrop = string.IsNullOrEmpty(set.BackdropPath) ? null
                : "https://image.tmdb.org/t/p/w780" + set.BackdropPath,
            total = set.Parts.Count,
            have = set.Parts.Count(p => FindInLibrary("Movie", null, p.Tmdb) != null),
            from = years.Count > 0 ? years.Min() : (int?)null,
            to = years.Count > 0 ? years.Max() : (int?)null,
        };
    }

    private sealed record Ids(string Imdb, string Tmdb, string Tvdb);

    private sealed record Caller(string Id, string Name, bool Admin);

    /// <summary>
    /// Uses the first non-null of Tmdb, Tvdb, Mbid: Tmdb null, Tvdb "81189" gives "Movie:81189";
    /// all null gives "Movie:".
    /// </summary>
    internal static string Key(WishItem i) => i.Type + ":" + (i.Tmdb ?? i.Tvdb ?? i.Mbid);
}
