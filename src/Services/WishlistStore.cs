using System;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// One wish as stored in wishlist.json. Property names are written in camelCase, and null
/// properties are left out of the file.
/// </summary>
public class WishItem
{
    /// <summary>
    /// A new id is 32 hex digits without dashes. On load, a stored id replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string UserId { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Type { get; set; } = "Movie";
    public string Title { get; set; } = string.Empty;
    public int? Year { get; set; }
    public string? Imdb { get; set; }
    public string? Tmdb { get; set; }
    public string? Tvdb { get; set; }
    /// <summary>MusicBrainz id of a recording: the piece a music wish asks for.</summary>
    public string? Mbid { get; set; }
    /// <summary>Main artist of the recording, for download and the arr matching.</summary>
    public string? Artist { get; set; }
    public string? Poster { get; set; }
    public string? Overview { get; set; }
    public string? Note { get; set; }
    public List<string> Languages { get; set; } = [];
    public List<string> Audio { get; set; } = [];
    public List<string> Video { get; set; } = [];
    public string? Quality { get; set; }
    /// <summary>Music: desired formats as selected by the user; empty = do not check any format.</summary>
    public List<string> MusicFormats { get; set; } = [];
    /// <summary>Series: wanted seasons; empty = all (older records without seasons).</summary>
    public List<int> Seasons { get; set; } = [];
    /// <summary>Already in the library, and the user only wants a better version.</summary>
    public bool Upgrade { get; set; }
    /// <summary>Answer from the administration, shown to the applicant.</summary>
    public string? Reply { get; set; }
    /// <summary>Origin of the automatic download, e.g. "doplarr" or "seerr".</summary>
    public string? HandledBy { get; set; }
    /// <summary>open | progress | done | rejected</summary>
    public string Status { get; set; } = "open";

    // Einreichung für die Freigabe (Anfragenfreigabe)
    /// <summary>Eingereicht für die Freigabe; wird erst nach einer Bestaetigung durch den Administrator oder eine andere dazu berechtigte Person weitergeleitet.</summary>
    public bool ForApproval { get; set; }
    /// <summary>Wann der Administrator abgelehnt hat.</summary>
    public DateTime? RejectedAt { get; set; }

    // Seerr writeback
    public int? SeerrRequestId { get; set; }
    public string? SeerrState { get; set; }
    public DateTime? SeerrSent { get; set; }
    public bool Seerr4k { get; set; }
    /// <summary>Jellyfin name of the Seerr user that the request should be submitted as.</summary>
    public string? SeerrAs { get; set; }
    public string? SeerrError { get; set; }
    /// <summary>Seerr request: should only the missing seasons of a series be added afterwards?</summary>
    public bool AddSeasons { get; set; }

    /// <summary>Seerr: profile override (Id of a WishProfile), empty = user default.</summary>
    public string? ProfileId { get; set; }
    /// <summary>Profile: do not really download in Seerr, just tag as wish.</summary>
    public bool NoDownload { get; set; }
    /// <summary>TMDB id of a movie collection (Seerr/Radarr collection).</summary>
    public int? Collection { get; set; }
    public List<WishMessage> Messages { get; set; } = [];
    /// <summary>
    /// Set in UTC. QuotaLeft compares it with the time it is given, so that time must be UTC as
    /// well.
    /// </summary>
    public DateTime Added { get; set; } = DateTime.UtcNow;
    public DateTime? Updated { get; set; }

    public string? TargetInstance { get; set; }

    public string? RemoteId { get; set; }
    public string? OriginInstance { get; set; }
    public string? OriginWishId { get; set; }
    public int ForwardTries { get; set; }
    /// <summary>Frueheste naechste Zustellung nach einem Fehlversuch (Backoff); null = sofort faellig.</summary>
    public DateTime? ForwardAfter { get; set; }

    // automatisches Herunterladen
    /// <summary>Auf ausdrücklichen Wunsch: sofort suchen und laden, unabhängig von der Verfügbarkeit.</summary>
    public bool ForceDownload { get; set; }

    public string? ReleaseState { get; set; }
    public DateTime? ReleaseCinema { get; set; }
    public DateTime? ReleaseDigital { get; set; }
    public DateTime? ReleasePhysical { get; set; }
    public string? ReleaseSource { get; set; }
    public DateTime? ReleaseChecked { get; set; }
    public bool NotifyRelease { get; set; }
    public bool ReleaseNews { get; set; }

    public bool KeepOpen { get; set; }

    public bool SeerrWatch { get; set; }

    public bool SeerrImported { get; set; }

    public bool NotePending { get; set; }
}

public class WishMessage
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Author { get; set; } = string.Empty;
    public bool FromAdmin { get; set; }
    public string Text { get; set; } = string.Empty;
    public DateTime At { get; set; } = DateTime.UtcNow;

    public string? Origin { get; set; }

    public bool Pending { get; set; }

    public bool Failed { get; set; }
}

public class WishProfile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<string> Languages { get; set; } = [];
    public List<string> Audio { get; set; } = [];
    public List<string> Video { get; set; } = [];
    public string? Quality { get; set; }
}

/// <summary>Wer ein gemeinsames Festlegungsprofil nutzen darf. Fehlende Eintraege gelten im Modus free.</summary>
public class ProfileRule
{
    /// <summary>free: jeder Wunschberechtigte; restricted: nur gelistete Benutzer.</summary>
    public string Mode { get; set; } = "free";
    public List<string> Allowed { get; set; } = [];
}

public class WishOption
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}

public class WishOptions
{
    /// <summary>Qualities as key and label, separated so that only the display name is different.</summary>
    public List<WishOption> Qualities { get; set; } = [];
    public List<WishOption> Languages { get; set; } = [];
    public List<WishOption> Audio { get; set; } = [];
    public List<WishOption> Video { get; set; } = [];
    public List<WishOption> MusicFormats { get; set; } = [];

    private static List<WishOption> List(params (string Key, string Label)[] items)
        => items.Select(i => new WishOption { Key = i.Key, Label = i.Label }).ToList();

    public static WishOptions Defaults() => new()
    {
        Qualities = List(("720p", "720p"), ("1080p", "1080p"), ("4k", "4K"), ("4khdr", "4K HDR"), ("3d", "3D")),
        Languages = List(("de", "Deutsch"), ("en", "Englisch"), ("orig", "Originalton"), ("subde", "Dt. Untertitel")),
        Audio = List(("stereo", "Stereo"), ("51", "5.1"), ("71", "7.1"), ("atmos", "Dolby Atmos"),
            ("truehd", "Dolby TrueHD"), ("dtsx", "DTS:X"), ("dtshd", "DTS-HD MA")),
        Video = List(("hdr10", "HDR10"), ("hdr10plus", "HDR10+"), ("dv", "Dolby Vision"),
            ("h264", "H.264"), ("hevc", "H.265 (HEVC)"), ("av1", "AV1")),
        MusicFormats = List(("flac", "FLAC"), ("hires", "Hi-Res (24 Bit)"), ("mp3", "MP3 320"), ("aac", "AAC"))
    };
}

public class SeerrAccess
{
    public int SeerrId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Permissions { get; set; }
    public bool ById { get; set; }
}

/// <summary>
/// All lists default to empty and Options to null, so a property absent from the file reads as
/// empty or as the built-in defaults.
/// </summary>
public class WishlistData
{
    public List<WishItem> Items { get; set; } = [];

    /// <summary>Laufender Zähler der Wunsch-Kennungen („w42“); steigt nur.</summary>
    public int Nextid { get; set; }

    /// <summary>Qualities, languages, formats etc. are administered options.</summary>
    public WishOptions? Options { get; set; }
    /// <summary>Jellyfin users that can file a wish in addition to administrators.</summary>
    public List<string> Readers { get; set; } = [];
    /// <summary>Jellyfin users that can change status, answer and delete wishes of others.</summary>
    public List<string> Editors { get; set; } = [];
    /// <summary>Jellyfin users that may forward an approved wish to the answer target.</summary>
    public List<string> Forwarders { get; set; } = [];
    /// <summary>May a Forwarder also forward their own wishes?</summary>
    public bool ForwardOwn { get; set; } = true;
    public int RejectedKeepDays { get; set; }

    public List<WishProfile> Profiles { get; set; } = [];

    /// <summary>Name of the quality profile; empty = first entry.</summary>
    public string? DefaultProfile { get; set; }

    /// <summary>Rechte an einem gemeinsam genutzten Festlegungsprofil: Schluessel ist die Ownerskennung des Besitzers.</summary>
    public Dictionary<string, ProfileRule> ProfileRules { get; set; } = [];

    /// <summary>Benutzer, die zusätzlich zu den Administratoren je ein eigenes Festlegungsprofil anlegen dürfen.</summary>
    public List<string> ProfileCreators { get; set; } = [];

    /// <summary>Wer den Zähler in der Benutzeranzeige (Bibliothekszahlen) sehen soll (zusätzlich zu Administratoren, Bearbeitern, Weiterleitern); einstellbar in der Verwaltung.</summary>
    public List<string> ProgressViewers { get; set; } = [];

    /// <summary>Benutzerbezogene Festlegungsprofile je Benutzer (Schlüssel ist die Kennung); nur für den Besitzer selbst sichtbar.</summary>
    public Dictionary<string, List<WishProfile>> UserProfiles { get; set; } = [];

    /// <summary>Das Festlegungsprofil, das beim Festlegen eines Benutzers voreingestellt ist (Schlüssel ist die Kennung; Eintrag entspricht dem Kennungswert eines Festlegungsprofils); null oder Auswahl des Benutzers oder Profil gelöscht: Festlegungsprofil „default“.</summary>
    public Dictionary<string, string> UserDefaultProfile { get; set; } = [];

    /// <summary>Sammlungen per Wunsch vorbereiten (wird beim Festlegen automatisch geprueft).</summary>
    public bool CollectionsOn { get; set; } = true;
    /// <summary>Noch nicht erschienene Sammlungsfilme als vormerkbare Wuensche einstellen (je nach Seerr-/Radarr-Einstellung "Veroeffentlicht" oder "Veroeffentlicht oder Verfuegbar" anlegen).</summary>
    public bool CollectionUpcoming { get; set; } = true;
    /// <summary>Sammlungen nur fuer ausgewaehlte Benutzer zulassen (ausser Administratoren).</summary>
    public bool CollectionUsersOnly { get; set; }
    public List<string> CollectionUsers { get; set; } = [];
    public int CollectionMax { get; set; }
    public int ReleaseCheckHours { get; set; } = 6;

    public int QuotaMovies { get; set; }
    public int QuotaSeries { get; set; }
    /// <summary>Zeitraum der Beschränkung in Tagen vor der Einreichung; der Tag der Einreichung zählt mit.</summary>
    public int QuotaDays { get; set; } = 7;

    public List<int> SeerrIgnored { get; set; } = [];

    public Dictionary<string, SeerrAccess> SeerrAccess { get; set; } = [];

    public List<string> AutoDownload { get; set; } = [];

    /// <summary>Namen von Genres, zu denen kein Festlegungswunsch angelegt werden darf (Vorgabe und Benutzerfestlegung).</summary>
    public List<string> BlockedGenres { get; set; } = [];

    /// <summary>Verbliebene Wünsche je Benutzer und Art; null ohne Beschränkung (keine Vorgabe oder Benutzer von der Wunschberechtigung ausgenommen).</summary>
    public int? QuotaLeft(string userId, bool exempt, string type, DateTime now)
    {
        // Only "Movie" and "Series" have a quota. Any other type gets limit 0 and so no limit
        // (null).
        var limit = type == "Movie" ? QuotaMovies : type == "Series" ? QuotaSeries : 0;
        if (limit <= 0 || exempt)
            return null;
        // A QuotaDays of 0 or less counts as 1. The window reaches exactly that many days back
        // from the given time, not from midnight. For example, with 7 days and now on the 10th at
        // 12:00, it starts on the 3rd at 12:00.
        var since = now.AddDays(-Math.Max(1, QuotaDays));
        // Rejected wishes, upgrades and season add-ons do not use up the quota.
        var used = Items.Count(w => w.UserId == userId && w.Type == type && w.Added >= since
            && w.Status != "rejected" && !w.Upgrade && !w.AddSeasons);
        // Never negative: a limit of 3 with 5 counted wishes gives 0.
        return Math.Max(0, limit - used);
    }

    /// <summary>Das erste gesperrte Genre unter den angegebenen; sonst null.</summary>
    public string? BlockedGenre(IEnumerable<string> genres)
        => BlockedGenres.Count == 0 ? null
            : genres.FirstOrDefault(g => BlockedGenres.Contains(g, StringComparer.OrdinalIgnoreCase));

    /// <summary>Sammlungswuensche erlaubt, wenn eingeschaltet (und, falls eingestellt, nur fuer ausgewaehlte Benutzer bzw. Administratoren).</summary>
    public bool MayWishCollections(string userId, bool admin)
        => CollectionsOn && (admin || !CollectionUsersOnly || CollectionUsers.Contains(userId));
}

/// <summary>Store of the wishlist; one file for all users, access is serialized.</summary>
public static class WishlistStore
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    private static string FileOf(IApplicationPaths paths)
        => Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "wishlist.json");

    /// <summary>Gueltige Zustandstexte: offen, wird erledigt, erledigt (freigegeben), abgelehnt.</summary>
    public static readonly string[] Statuses = ["open", "progress", "done", "rejected"];

    /// <summary>
    /// A fresh defaults object is built on each call while Options is null. Editing it changes
    /// nothing stored unless it is assigned to data.Options.
    /// </summary>
    public static WishOptions OptionsOf(WishlistData data) => data.Options ?? WishOptions.Defaults();

    /// <summary>Checks an administered option on a user input, unknown values fall back to empty (no selection).</summary>
    public static string? CleanOne(string? value, IEnumerable<WishOption> known, string? keep = null)
        => value != null && value != keep && known.All(o => o.Key != value) ? null : value;

    /// <summary>Checks a list of administered options; the kept values are added if they were no longer chosen.</summary>
    public static List<string> CleanMany(IEnumerable<string>? values, IEnumerable<WishOption> known, IEnumerable<string>? keep = null)
    {
        // The result follows the order of the known options, not the order sent, and duplicates
        // drop out. Kept values are appended only if they were sent again. For example, known [de,
        // en], values [en, x, de] and keep [x] give [de, en, x].
        var wanted = values?.ToHashSet() ?? new HashSet<string>();
        var result = known.Select(o => o.Key).Where(wanted.Contains).ToList();
        result.AddRange((keep ?? []).Where(k => wanted.Contains(k) && !result.Contains(k)));
        return result;
    }
    /// <summary>
    /// Only seasons 1 to 999 are kept, so 0 and negative numbers drop out. The list is sorted,
    /// without duplicates, and holds at most 200 seasons.
    /// </summary>
    public static List<int> CleanSeasons(IEnumerable<int>? seasons)
        => (seasons ?? []).Where(n => n > 0 && n < 1000).Distinct().Order().Take(200).ToList();

    /// <summary>Normalisiert eingereichte Optionen; identische Schlüssel verlieren ihre Nachfolger.</summary>
    public static List<WishOption> CleanOptions(IEnumerable<WishOption>? list)
    {
        // Keys are compared without regard to case, and the first one wins. A missing key takes
        // the trimmed label as key.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<WishOption>();
        foreach (var item in list ?? [])
        {
            var label = (item.Label ?? string.Empty).Trim();
            var key = string.IsNullOrWhiteSpace(item.Key) ? label : item.Key.Trim();
            // Entries with an empty label, or with a label or key over 40 characters after
            // trimming, are skipped. At most 30 options are kept.
            if (label.Length == 0 || label.Length > 40 || key.Length > 40 || !seen.Add(key))
                continue;
            result.Add(new WishOption { Key = key, Label = label });
            if (result.Count >= 30)
                break;
        }
        return result;
    }

    /// <summary>
    /// Takes the shared profiles, their rules and the default profile of the admin's body into
    /// data; everything else stays. Nameless profiles drop out, option choices are cleaned, and a
    /// default that names no profile is cleared. Returns the stored profiles.
    /// </summary>
    public static List<WishProfile> Merge(WishlistData data, WishlistData body)
    {
        var options = OptionsOf(data);
        data.Profiles = (body.Profiles ?? []).Where(p => !string.IsNullOrWhiteSpace(p.Name)).Take(50).Select(p => new WishProfile
        {
            Id = string.IsNullOrWhiteSpace(p.Id) ? Guid.NewGuid().ToString("N") : p.Id,
            Name = p.Name.Trim(),
            Quality = CleanOne(p.Quality, options.Qualities),
            Languages = CleanMany(p.Languages, options.Languages),
            Audio = CleanMany(p.Audio, options.Audio),
            Video = CleanMany(p.Video, options.Video),
        }).ToList();
        data.ProfileRules = body.ProfileRules ?? [];
        data.DefaultProfile = data.Profiles.Any(p => p.Id == body.DefaultProfile) ? body.DefaultProfile : null;
        return data.Profiles;
    }

    public static WishlistData Read(IApplicationPaths paths)
    {
        lock (Gate) return Load(paths);
    }

    /// <summary>
    /// Load, change and write run under one lock, so two updates in this process cannot lose each
    /// other's changes. If change throws, nothing is written.
    /// </summary>
    public static T Update<T>(IApplicationPaths paths, Func<WishlistData, T> change)
    {
        lock (Gate)
        {
            var data = Load(paths);
            var result = change(data);
            Write(paths, data);
            return result;
        }
    }

    private static WishlistData Load(IApplicationPaths paths)
    {
        var file = FileOf(paths);
        try
        {
            // A missing file, or a file holding JSON null, yields empty data.
            return File.Exists(file)
                ? JsonSerializer.Deserialize<WishlistData>(File.ReadAllText(file), Json) ?? new WishlistData()
                : new WishlistData();
        }
        catch (JsonException)
        {
            // a defekt file must neither silently block all wishes nor be destroyed
            try { File.Copy(file, file + ".defekt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture), true); }
            catch (IOException) { }
            return new WishlistData();
        }
    }

    private static void Write(IApplicationPaths paths, WishlistData data)
    {
        var file = FileOf(paths);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The new content goes to a temporary file first and then replaces the old one in a single
        // move, so an interrupted write leaves the previous wishlist in place.
        var temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(data, Json));
        File.Move(temp, file, overwrite: true);
    }
}
