using System;
using System.Collections.Generic;
using System.Linq;
using Jellyfin.Plugin.BetterJellyfin.Api;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;
using Microsoft.Extensions.Logging;
using Jellyfin.Data.Enums;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Decides — from the library itself — whether a wished item has arrived.
/// <para>
/// Two questions depend on the wish, because the server wants to know two different things:
/// merely <em>having</em> the movie is one, <em>having it at the wished quality</em> is the other.
/// An open upgrade wish for a 1080p movie is not done because a 1080p version of it exists.
/// </para>
/// <para>
/// <see cref="Api.WishlistController.FindItem"/> locates the wished item in the library.
/// </para>
/// </summary>
public static partial class WishDone
{
    public static bool Satisfied(ILibraryManager library, WishItem wish)
    {
        // A wish whose item cannot be found, or whose id is not a Guid, is never satisfied.
        var id = WishlistController.FindItem(library, wish);
        if (id is null || !Guid.TryParse(id, out var guid))
        {
            return false;
        }

        // The series itself arrived earlier, so what counts now is every season Seerr says was
        // available at that earlier point — complete or not. Reading seasons from Jellyfin instead
        // would undo the approval again as soon as one of the newer episodes is missing.
        if (wish.Type == "Series" && wish.SeerrSent is not null && !wish.Upgrade)
        {
            return false;
        }

        // Each season listed must have at least one non-virtual episode; season completeness is
        // not checked here.
        if (wish.Type == "Series" && wish.Seasons.Count > 0)
        {
            // Episodes without a season number add null to the set and never match a listed
            // season.
            var have = Episodes(library, guid).Select(e => e.ParentIndexNumber).ToHashSet();
            if (!wish.Seasons.All(number => have.Contains(number)))
            {
                return false;
            }
        }

        // Without an upgrade, the item being present is enough.
        if (!wish.Upgrade)
        {
            return true;
        }

        // One matching version of the movie is enough.
        if (wish.Type == "Movie")
        {
            var movie = library.GetItemById(guid);
            return movie is not null && movie.GetMediaSources(false).Any(source => Fits(wish, source));
        }

        // Upgrade wishes for other types, such as albums, are never satisfied automatically.
        if (wish.Type != "Series")
        {
            return false;
        }

        // With no seasons listed, every episode counts; episodes without a season number map to -1
        // and are left out when seasons are listed.
        var wanted = Episodes(library, guid).Where(e => wish.Seasons.Count == 0
            || wish.Seasons.Contains(e.ParentIndexNumber ?? -1)).ToList();
        // An empty selection is not treated as done: a series with no wanted episodes fails
        // instead of passing vacuously.
        return wanted.Count > 0 && wanted.All(e => e.GetMediaSources(false).Any(source => Fits(wish, source)));
    }

    /// <summary>
    /// Which of the given seasons Jellyfin already has complete. A season with four of ten
    /// episodes does not count.
    /// </summary>
    public static HashSet<int> CompleteSeasons(ILibraryManager library, string tmdb,
        IEnumerable<SeerrSeason> seasons)
    {
        var id = WishlistController.FindItem(library, new WishItem { Type = "Series", Tmdb = tmdb });
        if (id is null || !Guid.TryParse(id, out var guid))
        {
            return new HashSet<int>();
        }

        // Episodes without a season number are grouped under -1.
        var have = Episodes(library, guid).GroupBy(e => e.ParentIndexNumber ?? -1)
            .ToDictionary(g => g.Key, g => g.Count());
        // A season without a known episode count needs just one episode. Example: Episodes = 10
        // with 4 present fails; null with 1 present passes.
        return seasons.Where(s => have.TryGetValue(s.Number, out var count) && count >= (s.Episodes ?? 1))
            .Select(s => s.Number).ToHashSet();
    }

    private static List<BaseItem> Episodes(ILibraryManager library, Guid series)
    {
        // IsVirtualItem = false leaves out missing-episode placeholders, so only real files count.
        return library.GetItemList(new InternalItemsQuery
        {
            IncludeItemTypes = [BaseItemKind.Episode],
            AncestorIds = [series],
            Recursive = true,
            IsVirtualItem = false,
        }).ToList();
    }

    /// <summary>
    /// Whether one audio/video variant matches every property the wish asks about.
    /// <para>
    /// Each property is checked against the streams Jellyfin found in the file
    /// (<c>MediaSourceInfo.MediaStreams</c>).
    /// </para>
    /// </summary>
    public static bool Fits(WishItem wish, MediaSourceInfo source)
    {
        // Only the first video stream is judged; a source with none never fits.
        var streams = source.MediaStreams ?? [];
        var video = streams.FirstOrDefault(s => s.Type == MediaStreamType.Video);
        if (video is null)
        {
            return false;
        }

        var audio = streams.Where(s => s.Type == MediaStreamType.Audio).ToList();
        var subs = streams.Where(s => s.Type == MediaStreamType.Subtitle).ToList();

        // An empty quality means "any".
        if (!string.IsNullOrEmpty(wish.Quality) && !Quality(wish.Quality, video, source))
        {
            return false;
        }

        // Each list is a conjunction: every language, audio and video key must match, and an
        // unknown key fails the whole wish.
        return wish.Languages.All(l => Language(l, audio, subs))
            && wish.Audio.All(a => Audio(a, audio))
            && wish.Video.All(v => Video(v, video));
    }

    private static bool Has(string? text, string part)
    {
        return text?.Contains(part, StringComparison.OrdinalIgnoreCase) == true;
    }

    private static bool German(MediaStream s)
    {
        var language = s.Language?.ToLowerInvariant();
        return language is "de" or "ger" or "deu";
    }

    private static bool Language(string key, List<MediaStream> audio, List<MediaStream> subs)
    {
        return key switch
        {
            "de" => audio.Any(German),
            "en" => audio.Any(s => s.Language?.ToLowerInvariant() is "en" or "eng"),
            "orig" => audio.Any(s => !German(s)),
            "subde" => subs.Any(German),
            _ => false,
        };
    }

    private static bool Audio(string key, List<MediaStream> audio)
    {
        return key switch
        {
            "stereo" => audio.Any(s => s.Channels >= 2),
            "51" => audio.Any(s => s.Channels >= 6),
            "71" => audio.Any(s => s.Channels >= 8),
            "atmos" => audio.Any(s => Has(s.Profile, "Atmos") || Has(s.Title, "Atmos")),
            "truehd" => audio.Any(s => Has(s.Codec, "truehd")),
            "dtsx" => audio.Any(s => Has(s.Profile, "DTS:X") || Has(s.Title, "DTS:X")),
            "dtshd" => audio.Any(s => Has(s.Codec, "dts") && (Has(s.Profile, "MA") || Has(s.Profile, "DTS-HD"))),
            _ => false,
        };
    }

    private static bool Video(string key, MediaStream video)
    {
        // The range type is compared as its enum name, so "HDR10" also matches "HDR10Plus", and
        // "DOVI" matches every Dolby Vision variant.
        var range = video.VideoRangeType.ToString();
        return key switch
        {
            "hdr10" => Has(range, "HDR10"),
            "hdr10plus" => Has(range, "HDR10Plus"),
            "dv" => Has(range, "DOVI"),
            "h264" => Has(video.Codec, "h264") || Has(video.Codec, "avc"),
            "hevc" => Has(video.Codec, "hevc") || Has(video.Codec, "h265"),
            "av1" => Has(video.Codec, "av1"),
            _ => false,
        };
    }

    /// <summary>
    /// Re-checks every open wish against the library, marks the arrived ones done and notifies
    /// the users who made them. Returns how many wishes were marked done.
    /// <para>
    /// The library check runs on a read of the list; the marking re-checks each wish's state under
    /// the store's update.
    /// </para>
    /// </summary>
    public static int Sweep(IApplicationPaths paths, ILibraryManager library, ILogger? logger = null)
    {
        // The library checks run outside the store lock; only the ids are carried over into the
        // update.
        var open = WishlistStore.Read(paths).Items
            .Where(w => w.Status is "open" or "progress" && !w.KeepOpen)
            .Where(w => Satisfied(library, w))
            .Select(w => w.Id)
            .ToHashSet();
        if (open.Count == 0)
        {
            return 0;
        }

        // Notifications go out after the update, for what was actually marked.
        var arrived = new List<WishItem>();
        var marked = WishlistStore.Update(paths, data =>
        {
            var count = 0;
            // The status is checked again under the lock, so a wish closed or set to KeepOpen in
            // the meantime is not overwritten or counted.
            foreach (var wish in data.Items.Where(i =>
                         open.Contains(i.Id) && i.Status is "open" or "progress" && !i.KeepOpen))
            {
                wish.Status = "done";
                wish.ForApproval = false;
                wish.HandledBy = "Automatisch";
                wish.Updated = DateTime.UtcNow;
                arrived.Add(wish);
                count++;
            }

            return count;
        });

        // Mail is sent after the lock is released, and only for wishes actually marked; a wish
        // with a non-Guid UserId is marked but nobody is notified.
        foreach (var wish in arrived)
        {
            if (Guid.TryParse(wish.UserId, out var guid))
            {
                MailCenter.NotifyUser(paths, guid, wish.UserName, "wishAvailable",
                    new Dictionary<string, string> { ["change"] = wish.Title }, logger ?? NullLogger.Instance);
            }
        }

        return marked;
    }
}
