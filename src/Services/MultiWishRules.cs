using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>A peer's wishes as shown to the receiver; type one of
/// Movie/Series/Music (as in the request modal).</summary>
public class MultiWishRow
{
    public string Type { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public int? Year { get; set; }

    public string UserName { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;
}

/// <summary>Status lookup for a peer's wish ids.</summary>
public class MultiWishStatusRequest
{
    public List<string> Ids { get; set; } = new();
}

/// <summary>Pure rules of the federated features; no Jellyfin types so they stay unit-testable, and
/// the settings endpoint, the item-page badge and resolution all evaluate the same definition.</summary>
public static partial class MultiWishRules
{
    public const string Wishlist = "wishlist";

    public const string Downloads = "downloads";

    public const string Auto = "auto";

    /// <summary>Backstop against a stored flood.</summary>
    public const int MaxOpenPerSender = 1000;

    /// <summary>Only these ride a peer pairing.</summary>
    public static readonly string[] Shareable = { Wishlist, Downloads };

    private static readonly string[] KnownStatus = { "open", "progress", "done", "rejected" };

    public static readonly string[] Kinds = { "Movie", "Series", "Music" };

    /// <summary>Local features as peers may see them: requests counts as downloads, so legacy
    /// installations whose only wish button was the request bar can still federate.</summary>
    public static HashSet<string> Usable(IEnumerable<string> local)
    {
        var set = local.ToHashSet(StringComparer.Ordinal);
        // A set that only contains "requests" still reports downloads, e.g. {requests} becomes
        // {requests, downloads}.
        if (set.Contains("requests"))
        {
            set.Add(Downloads);
        }

        return set;
    }

    /// <summary>The pairing's grant: enabled locally, offered by the peer and not blocked;
    /// no peer means no grant.</summary>
    public static List<string> Offered(IEnumerable<string> local, MultiInstance? peer, IEnumerable<string>? blocked = null)
    {
        var set = Usable(local);
        var off = (blocked ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);
        return peer == null
            ? new List<string>()
            : Shareable.Where(f => set.Contains(f) && peer.ShareFeatures.Contains(f) && !off.Contains(f)).ToList();
    }

    /// <summary>May wishes be handed to this peer at all, whether manually or by Auto (used for the
    /// "only eligible instances" rule)?</summary>
    public static bool CanTarget(MultiInstance i)
        => i.Paired && i.Enabled && !i.Revoked && i.Status == "online"
           && i.Features.Contains(Wishlist) && i.Features.Contains(Downloads);

    /// <summary>A backbone only receives synced data, so no wish may be forwarded through one; neither
    /// is a wish forwarded from a disabled or unreadable network.</summary>
    public static bool MayForwardTo(MultiData d) => !d.Unreadable && d.Enabled && d.Mode != "backbone";

    /// <summary>Wish destination as (own handling, target id). Backbone and disabled networks never
    /// forward; with none that would qualify, Auto degrades to the local pool (never a hard failure).
    /// A fixed peer that is no longer eligible is an error rather than silently the local pool, so a
    /// wish cannot accidentally be created locally without the own consent.</summary>
    public static (bool OwnHandling, string? TargetId) Resolve(MultiData d, string? requested, bool selfCanDownload)
    {
        // An empty request, a request for this instance itself, or a network that may not forward
        // all mean own handling with no target; only these three cases reach this branch, so the
        // tuple flag is always true here.
        if (string.IsNullOrEmpty(requested) || !MayForwardTo(d) || requested == d.InstanceId)
        {
            return (string.IsNullOrEmpty(requested) || requested == d.InstanceId || !MayForwardTo(d), null);
        }

        if (requested == Auto)
        {
            // WishOrder is walked first to last and the first usable entry wins: this instance
            // only counts when it can download itself, a peer only when CanTarget holds. Ids
            // matching neither are skipped.
            foreach (var id in d.WishOrder)
            {
                if (id == d.InstanceId && selfCanDownload)
                {
                    return (true, null);
                }

                var p = d.Instances.Find(i => i.Id == id);
                if (p != null && CanTarget(p))
                {
                    return (true, p.Id);
                }
            }

            // With no qualifying entry Auto falls back to the local pool instead of failing, e.g.
            // an empty WishOrder gives (true, null).
            return (true, null);
        }

        // A fixed peer that is unknown or no longer eligible returns (false, null), so the caller
        // must treat it as an error and not create the wish locally.
        var peer = d.Instances.Find(i => i.Id == requested);
        if (peer == null || !CanTarget(peer))
        {
            return (false, null);
        }

        return (true, peer.Id);
    }

    /// <summary>Where this user may send a wish: "" is this instance (when it can download), then
    /// the eligible peers. Without the right to choose only the own instance is left: the one the
    /// user's shadow requests on, else this one.</summary>
    public static List<string> Choices(MultiData d, bool selfCanDownload, string? requestOn, bool mayChoose)
    {
        var all = new List<string>();
        if (selfCanDownload)
        {
            all.Add(string.Empty);
        }

        if (MayForwardTo(d))
        {
            all.AddRange(d.Instances.Where(CanTarget).Select(i => i.Id));
        }

        return mayChoose ? all : all.Where(c => c == (requestOn ?? string.Empty)).ToList();
    }

    /// <summary>The target of a new wish among the choices as (allowed, remote peer id or null for
    /// here). No choices at all: a plain wish here. Empty request: the only choice, or here. Auto
    /// follows the wish order (Resolve) within the choices.</summary>
    public static (bool Allowed, string? Remote) Pick(MultiData d, List<string> choices, string? requested)
    {
        if (choices.Count == 0)
        {
            return (string.IsNullOrEmpty(requested), null);
        }

        if (string.IsNullOrEmpty(requested))
        {
            var only = choices.Count == 1 ? choices[0] : string.Empty;
            return (choices.Contains(only), only.Length == 0 ? null : only);
        }

        if (requested == Auto)
        {
            var (own, target) = Resolve(d, Auto, choices.Contains(string.Empty));
            return target == null || choices.Contains(target) ? (own, target) : (choices.Contains(string.Empty), null);
        }

        return choices.Contains(requested) ? (true, requested == d.InstanceId ? null : requested) : (false, null);
    }

    private static string? Clip(string? text, int max)
    {
        var t = text?.Trim();
        // Blank or whitespace-only text becomes null, so optional fields stay unset; longer text
        // is cut after trimming, e.g. a 250-character title keeps its first 200.
        return string.IsNullOrEmpty(t) ? null : t.Length > max ? t[..max] : t;
    }

    private static string? Match(string? value, Regex rule) => value != null && rule.IsMatch(value) ? value : null;

    /// <summary>A peer wish as a local one, or null when there is nothing safe to create. Fields are
    /// clipped and validated; quality and format choices are reduced to the options the own form
    /// would offer (other arr builds have other vocabularies).</summary>
    public static WishItem? Accept(MultiWishForward f, MultiInstance sender, WishOptions options)
    {
        var title = Clip(f.Title, 200);
        // Without a title, or with an id that is not 1 to 64 ASCII letters or digits, nothing is
        // created; the id is later stored as OriginWishId.
        if (title == null || !IdRule().IsMatch(f.Id))
        {
            return null;
        }

        // The sender's name is appended so local lists show where a wish came from, e.g. "Anna
        // (Peer)".
        var user = Clip(f.UserName, 80) ?? "Unbekannt";
        return new WishItem
        {
            UserId = "multi:" + sender.Id,
            UserName = user + " (" + sender.Name + ")",
            Type = f.Type is "Series" or "Album" or "Artist" ? f.Type : "Movie",
            Title = title,
            Year = f.Year is > 1870 and < 2200 ? f.Year : null,
            Imdb = Match(f.Imdb?.ToLowerInvariant(), ImdbRule()),
            Tmdb = Match(f.Tmdb, DigitRule()),
            Tvdb = Match(f.Tvdb, DigitRule()),
            Mbid = Guid.TryParse(f.Mbid, out var g) ? g.ToString("D") : null,
            Artist = Clip(f.Artist, 200),
            Poster = f.Poster != null && Uri.TryCreate(f.Poster, UriKind.Absolute, out var po) && po.Scheme == Uri.UriSchemeHttps ? Clip(f.Poster, 500) : null,
            Overview = Clip(f.Overview, 2000),
            Note = Clip(f.Note, 500),
            Quality = WishlistStore.CleanOne(f.Quality, options.Qualities),
            Languages = WishlistStore.CleanMany(f.Languages, options.Languages),
            Audio = WishlistStore.CleanMany(f.Audio, options.Audio),
            Video = WishlistStore.CleanMany(f.Video, options.Video),
            MusicFormats = WishlistStore.CleanMany(f.MusicFormats, options.MusicFormats),
            Seasons = f.Type == "Series" ? WishlistStore.CleanSeasons(f.Seasons) : new List<int>(),
            Upgrade = f.Upgrade,
            AddSeasons = f.AddSeasons && f.Type == "Series",
            OriginInstance = sender.Id,
            OriginWishId = f.Id
        };
    }

    public static bool KindAllowed(MultiInstance peer, string type)
        => peer.WishKinds.Contains(type == "Album" || type == "Artist" ? "Music" : type == "Series" ? "Series" : "Movie");

    public static bool ValidStatus(string status) => KnownStatus.Contains(status);

    [GeneratedRegex("^[A-Za-z0-9]{1,64}$", RegexOptions.CultureInvariant)]
    private static partial Regex IdRule();

    [GeneratedRegex("^tt\\d{1,12}$", RegexOptions.CultureInvariant)]
    private static partial Regex ImdbRule();

    [GeneratedRegex("^\\d{1,12}$", RegexOptions.CultureInvariant)]
    private static partial Regex DigitRule();
}
