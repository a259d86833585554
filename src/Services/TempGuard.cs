/*
 * Restricts accounts that have a temporary-access profile to the titles they were invited to.
 * TempStartupFilter puts TempGuard ahead of the rest of the pipeline. For each request, TempGuard
 * reads the profiles from TempStore, identifies the caller, and refuses the request when the
 * profile is inactive, the path is a private plugin route, an item id is not allowed or playback
 * is used up. For other GET requests it buffers the JSON reply and filters it with the same cached
 * per-request decisions. TempOps builds the item facts, writes the guest policy, and locks or
 * deletes accounts together with their entries in the mail, temp and security stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.Session;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Gemeinsame Werkzeuge für die Temporärer-Zugang-Funktion.
/// </summary>
public static class TempOps
{
    /// <summary>
    /// Die Form, in der Jellyfin eine Kennung kennt.
    /// </summary>
    public static string Key(Guid id) => id.ToString("N");

    /// <summary>
    /// Was man von einem Titel wissen muss, um zu prüfen, ob er für den Eingeladenen bestimmt ist.
    /// </summary>
    public static TempItemFacts Facts(ILibraryManager library, BaseItem item, bool withLibraries)
    {
        // The set collects every id near the item, and duplicates collapse. For an episode, its
        // ancestors plus its series and season end up as one entry each.
        var nearby = item.GetAncestorIds().Select(Key).ToHashSet();
        if (item is MediaBrowser.Controller.Entities.TV.Episode episode)
        {
            nearby.Add(Key(episode.SeriesId));
            nearby.Add(Key(episode.SeasonId));
        }
        else if (item is MediaBrowser.Controller.Entities.TV.Season season)
        {
            nearby.Add(Key(season.SeriesId));
        }

        if (!item.OwnerId.Equals(Guid.Empty))
        {
            nearby.Add(Key(item.OwnerId));
        }

        // Only a video with a non-empty PrimaryVersionId gets a version key; every other item
        // passes null.
        var version = item is MediaBrowser.Controller.Entities.Video video && video.PrimaryVersionId is { } id && !id.Equals(Guid.Empty)
            ? Key(id)
            : null;
        // Collection folders are looked up only when asked. ItemAllowed asks only for
        // non-exclusive profiles, so an exclusive invitation is judged without library membership.
        var libraries = withLibraries
            ? library.GetCollectionFolders(item).Select(f => Key(f.Id)).ToList()
            : new List<string>();
        return new TempItemFacts(Key(item.Id), nearby, libraries, version);
    }

    /// <summary>
    /// Personen, Verzeichnisse und Ordner sind kein Inhalt.
    /// </summary>
    public static bool IsMedia(BaseItem item) =>
        item is not (MediaBrowser.Controller.Entities.Person or MediaBrowser.Controller.Entities.Studio
            or MediaBrowser.Controller.Entities.Genre or MediaBrowser.Controller.Entities.Audio.MusicGenre or MediaBrowser.Controller.Entities.Year
            or MediaBrowser.Controller.Entities.UserRootFolder or MediaBrowser.Controller.Entities.AggregateFolder or MediaBrowser.Controller.Entities.CollectionFolder or MediaBrowser.Controller.Entities.UserView)
        && item.GetType() != typeof(MediaBrowser.Controller.Entities.Folder);

    /// <summary>
    /// Unknown ids and non-media items such as a Genre or a UserView always pass. Only real media
    /// goes through TempRules.Allowed. So a request for a genre id is let through, while a movie id
    /// is checked against the profile.
    /// </summary>
    public static bool ItemAllowed(ILibraryManager library, TempProfile p, Guid id)
    {
        var item = library.GetItemById(id);
        return item == null || !IsMedia(item) || TempRules.Allowed(p, Facts(library, item, !p.Exclusive));
    }

    /// <summary>
    /// Die einzelnen Titel, aus denen die Einladung besteht.
    /// </summary>
    public static List<string> Leaves(ILibraryManager library, TempProfile p)
    {
        // Unparsable or unknown entries are skipped. A folder entry expands to all of its
        // non-virtual Video descendants, and any other entry contributes its own id. Overlapping
        // entries can therefore appear more than once.
        var result = new List<string>();
        foreach (var raw in p.Items)
        {
            if (Guid.TryParse(raw, out var id) && library.GetItemById(id) is { } item)
            {
                if (item is MediaBrowser.Controller.Entities.Folder folder)
                {
                    result.AddRange(folder.GetRecursiveChildren(c => c is MediaBrowser.Controller.Entities.Video && !c.IsVirtualItem).Select(c => Key(c.Id)));
                }
                else
                {
                    result.Add(Key(item.Id));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// The enabled folders are the collection folders of every invited item. Non-exclusive profiles
    /// also get the profile's own Libraries. An exclusive invite to one episode therefore opens
    /// only the library holding that episode.
    /// </summary>
    public static async Task ApplyPolicyAsync(IUserManager users, ILibraryManager library, Jellyfin.Database.Implementations.Entities.User user, TempProfile p, DateTime now)
    {
        var enabled = new HashSet<Guid>();
        foreach (var raw in p.Items)
        {
            if (Guid.TryParse(raw, out var id) && library.GetItemById(id) is { } item)
            {
                foreach (var folder in library.GetCollectionFolders(item))
                {
                    enabled.Add(folder.Id);
                }
            }
        }

        if (!p.Exclusive)
        {
            foreach (var raw in p.Libraries)
            {
                if (Guid.TryParse(raw, out var id))
                {
                    enabled.Add(id);
                }
            }
        }

        // Every relevant field is set explicitly on the fetched policy before it is written back,
        // so calling this again gives the same result.
        var policy = users.GetUserDto(user).Policy;
        policy.IsAdministrator = false;
        policy.IsHidden = true;
        // The account is disabled whenever TempRules.Active is false at the given time, so
        // re-applying after expiry also locks it.
        policy.IsDisabled = !TempRules.Active(p, now);
        policy.EnableAllFolders = false;
        policy.EnabledFolders = enabled.ToArray();
        policy.EnableAllChannels = false;
        policy.EnabledChannels = Array.Empty<Guid>();
        policy.EnableAllDevices = true;
        policy.EnableContentDownloading = false;
        policy.EnableContentDeletion = false;
        policy.EnableContentDeletionFromFolders = Array.Empty<string>();
        policy.EnableLiveTvAccess = false;
        policy.EnableLiveTvManagement = false;
        policy.EnableRemoteControlOfOtherUsers = false;
        policy.EnableSharedDeviceControl = false;
        policy.EnableSubtitleManagement = false;
        policy.EnableLyricManagement = false;
        policy.EnablePublicSharing = false;
        policy.EnableCollectionManagement = false;
        policy.EnableSyncTranscoding = false;
        policy.EnableMediaConversion = false;
        // Der Gast braucht denselben Weg wie jeder andere Nutzer, um die Wiedergabe zu beginnen.
        policy.EnableRemoteAccess = true;
        await users.UpdatePolicyAsync(user.Id, policy).ConfigureAwait(false);
    }

    /// <summary>
    /// Records the reason only if a profile exists, then locks the account. Unlike DeleteAsync, the
    /// profile stays in the store.
    /// </summary>
    public static async Task EndAsync(IApplicationPaths paths, IUserManager users, ISessionManager sessions, Guid id, string reason, ILogger logger)
    {
        var key = Key(id);
        TempStore.Update(paths, d =>
        {
            if (d.Profiles.TryGetValue(key, out var p))
            {
                p.EndedReason = reason;
            }
            return 0;
        });
        await LockAsync(users, sessions, id).ConfigureAwait(false);
        logger.LogInformation("Better-Jellyfin: Temporärer Zugang {User} wurde beendet ({Reason})", id, reason);
    }

    /// <summary>
    /// Does nothing unless a profile exists for the id.
    /// </summary>
    public static async Task DeleteAsync(IApplicationPaths paths, IUserManager users, ISessionManager sessions, Guid id, ILogger logger)
    {
        var key = Key(id);
        if (!TempStore.Read(paths).Profiles.ContainsKey(key))
        {
            return;
        }

        // Ein Verwaltungszugang bleibt vom Programm unberührt.
        var user = users.GetUserById(id);
        if (user == null || users.GetUserDto(user).Policy.IsAdministrator)
        {
            return;
        }

        // The name is read before deletion so the log line can still show it. Tokens are revoked
        // before the user is removed, and the store entries are cleared last.
        var name = user.Username;
        await sessions.RevokeUserTokens(id, null).ConfigureAwait(false);
        await users.DeleteUserAsync(id).ConfigureAwait(false);
        MailStore.Update(paths, m => m.UserAddresses.Remove(key));
        TempStore.Update(paths, d => d.Profiles.Remove(key));
        SecurityStore.Update(paths, s =>
        {
            s.ForceChange.Remove(key);
            s.Changed.Remove(key);
            s.History.Remove(key);
            return 0;
        });
        logger.LogInformation("Better-Jellyfin: Temporärer Zugang {User} wurde nach dem Ansehen gelöscht", name);
    }

    /// <summary>
    /// Missing users are ignored. The policy is written only when it changes, but tokens are always
    /// revoked, so open sessions end even for an already disabled account.
    /// </summary>
    public static async Task LockAsync(IUserManager users, ISessionManager sessions, Guid id)
    {
        var user = users.GetUserById(id);
        if (user == null)
        {
            return;
        }

        var policy = users.GetUserDto(user).Policy;
        if (!policy.IsDisabled)
        {
            policy.IsDisabled = true;
            await users.UpdatePolicyAsync(id, policy).ConfigureAwait(false);
        }

        await sessions.RevokeUserTokens(id, null).ConfigureAwait(false);
    }
}

/// <summary>
/// Hängt die Prüfung der temporären Zugänge in die Verarbeitung jeder Anfrage ein.
/// </summary>
public class TempStartupFilter : IStartupFilter
{
    /// <summary>
    /// Registering before calling next places TempGuard ahead of everything added later in the
    /// chain.
    /// </summary>
    public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) =>
        builder =>
        {
            builder.UseMiddleware<TempGuard>();
            next(builder);
        };
}

public partial class TempGuard
{
    private readonly RequestDelegate _next;

    public TempGuard(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context, IAuthService auth, IApplicationPaths paths, ILibraryManager library)
    {
        var path = context.Request.Path.Value ?? string.Empty;
        var data = TempStore.Read(paths);
        // Without any profiles, or for the paths NoCheck matches, the request passes with no
        // authentication work at all.
        if (data.Profiles.Count == 0 || NoCheck().IsMatch(path))
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        AuthorizationInfo? info = null;
        try
        {
            // Authenticate may throw. The request then continues unchanged, and downstream
            // authentication decides.
            info = await auth.Authenticate(context.Request).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Eine fehlgeschlagene Anmeldung wird ungeprüft weitergereicht.
        }

        // API keys, anonymous callers and users without a profile are not restricted.
        if (info == null || !info.IsAuthenticated || info.IsApiKey || !data.Profiles.TryGetValue(TempOps.Key(info.UserId), out var profile))
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        var now = DateTime.UtcNow;
        if (!TempRules.Active(profile, now))
        {
            await Deny(context, "Dieser Zugang ist nicht mehr aktiv.").ConfigureAwait(false);
            return;
        }

        // Das eigene Verwaltungsprogramm ist dem Gast tabu.
        if (OwnArea().IsMatch(path) && !GuestArea().IsMatch(path))
        {
            await Deny(context, "Mit einem temporären Zugang nicht verfügbar.").ConfigureAwait(false);
            return;
        }

        // Jede Kennung wird je Anfrage nur einmal geprüft.
        var seen = new Dictionary<Guid, bool>();
        // The cache is shared with FilterResponse, so an id that appears in the path and again in
        // the reply is looked up once.
        bool IsAllowed(Guid id)
        {
            if (!seen.TryGetValue(id, out var found))
            {
                found = TempOps.ItemAllowed(library, profile, id);
                seen[id] = found;
            }

            return found;
        }

        // An id counts only as a whole path segment, such as the id in /Items/{id}/Images/Primary.
        // Guid.TryParse accepts both the hyphenated and the 32-digit form.
        foreach (Match match in GuidInPath().Matches(path))
        {
            if (Guid.TryParse(match.Value, out var id) && !IsAllowed(id))
            {
                await Deny(context, "Dieser Titel ist nicht freigegeben.").ConfigureAwait(false);
                return;
            }
        }

        // Auch die Kennungen in den Abfrageparametern werden geprüft, ausgenommen "ids".
        foreach (var parameter in new[] { "parentId", "itemId", "seriesId", "seasonId", "mediaSourceId", "startItemId", "itemIds", "ids" })
        {
            // Values are split on commas, so itemIds=a,b checks a and b separately. Empty pieces
            // are dropped.
            foreach (var raw in context.Request.Query[parameter].SelectMany(v => (v ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)))
            {
                if (parameter != "ids" && Guid.TryParse(raw, out var id) && !IsAllowed(id))
                {
                    await Deny(context, "Dieser Titel ist nicht freigegeben.").ConfigureAwait(false);
                    return;
                }
            }
        }

        // Der Abruf eines Mediums wird abgewiesen, wenn die erlaubten Wiedergaben aufgebraucht sind.
        var mediaId = MediaPath().Match(path);
        // MediaPath covers /Videos/{id}/… and /Audio/{id}/… except subtitles and attachments, plus
        // /Items/{id}/PlaybackInfo. CanPlay receives the id in Key form.
        if (mediaId.Success && Guid.TryParse(mediaId.Groups["id"].Value, out var requested) && !TempRules.CanPlay(profile, TempOps.Key(requested), now))
        {
            await Deny(context, "Die erlaubten Wiedergaben sind aufgebraucht.").ConfigureAwait(false);
            return;
        }

        // Non-GET requests and media, image or file responses continue after the checks above,
        // without their body being filtered.
        if (!HttpMethods.IsGet(context.Request.Method) || RawResponse().IsMatch(path))
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        // Bei einer exklusiven Einladung wird die Ergebnisliste auf die eingeladenen Titel eingeengt.
        if (profile.Exclusive && ItemList().IsMatch(path))
        {
            // Only exclusive profiles have their list requests rewritten, and only for paths
            // ending in /Items.
            NarrowList(context, profile);
        }

        // Every other GET goes through response filtering.
        await FilterResponse(context, _next, IsAllowed).ConfigureAwait(false);
    }

    /// <summary>
    /// Engt eine Ergebnisliste auf die eingeladenen Titel ein, sofern nicht schon eine Kennungsliste oder ein eingeladener Ordner angefragt ist.
    /// </summary>
    private static void NarrowList(HttpContext context, TempProfile profile)
    {
        var query = context.Request.Query;
        // Hyphens are stripped so a hyphenated parentId compares equal to a hyphen-less entry. The
        // comparison ignores case.
        var root = query["parentId"].ToString().Replace("-", string.Empty, StringComparison.Ordinal);
        // An explicit ids list, or a parentId that is an invited item or parent, is left alone.
        if (query.ContainsKey("ids") || profile.Items.Contains(root, StringComparer.OrdinalIgnoreCase) || profile.Parents.Contains(root, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        // All query pairs are kept, with repeated keys preserved. One ids pair is then appended:
        // Items [a,b] and Parents [c] give ids=a,b,c.
        var replaced = query
            .SelectMany(q => q.Value.Select(v => new KeyValuePair<string, string>(q.Key, v)))
            .ToList();
        replaced.Add(new("ids", string.Join(',', profile.Items.Concat(profile.Parents))));
        // Replacing QueryString changes what later middleware and the endpoint see for this
        // request.
        context.Request.QueryString = QueryString.Create(replaced);
    }

    internal static async Task FilterResponse(HttpContext context, RequestDelegate next, Func<Guid, bool> check)
    {
        // Ohne Kompression lässt sich die Antwort lesen und filtern.
        context.Request.Headers.Remove("Accept-Encoding");
        // The body stream is swapped for a buffer. The finally block restores the real stream even
        // when the pipeline throws.
        var original = context.Response.Body;
        using var buffer = new MemoryStream();
        context.Response.Body = buffer;
        try
        {
            await next(context).ConfigureAwait(false);
        }
        finally
        {
            context.Response.Body = original;
        }

        buffer.Position = 0;
        // Error replies and non-JSON replies are copied through byte for byte.
        if (context.Response.StatusCode != StatusCodes.Status200OK || !(context.Response.ContentType ?? string.Empty).Contains("json", StringComparison.OrdinalIgnoreCase))
        {
            await buffer.CopyToAsync(original, context.RequestAborted).ConfigureAwait(false);
            return;
        }

        byte[] bytes;
        try
        {
            var node = await JsonNode.ParseAsync(buffer, cancellationToken: context.RequestAborted).ConfigureAwait(false);
            // Strings that are not ids are kept. Ids go through the per-request check from
            // InvokeAsync.
            TempFilter.Apply(node, id => !Guid.TryParse(id, out var uuid) || check(uuid));
            bytes = JsonSerializer.SerializeToUtf8Bytes(node);
        }
        catch (JsonException)
        {
            // Eine Antwort, die nicht geprüft werden kann, wird verworfen.
            context.Response.Headers.Remove("Content-Encoding");
            // Headers for the discarded reply are cleared so that the denial text is sent with a
            // matching length and no encoding.
            context.Response.ContentLength = null;
            await Deny(context, "Die Antwort konnte nicht geprüft werden.").ConfigureAwait(false);
            return;
        }

        // Filtering can shrink the body, so the length is set from the rewritten bytes.
        context.Response.ContentLength = bytes.Length;
        await original.WriteAsync(bytes, context.RequestAborted).ConfigureAwait(false);
    }

    internal static async Task Deny(HttpContext context, string text)
    {
        // Every refusal is a 403 with a short plain-text message.
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.WriteAsync(text).ConfigureAwait(false);
    }

    // Ohne Prüfung: die Oberfläche, der Socket und die öffentlichen Systemabfragen.
    [GeneratedRegex("/web(/|$)|/socket$|/System/(Info/Public|Ping)$", RegexOptions.IgnoreCase)]
    private static partial Regex NoCheck();

    // Alles unter dem eigenen Zweig.
    [GeneratedRegex("/BetterJellyfin/", RegexOptions.IgnoreCase)]
    private static partial Regex OwnArea();

    // Freigegeben bleibt, was der Gast braucht: die eigenen Dateien, die Darstellungen, die Einstellungen, die Bilder — dazu das Postfach.
    [GeneratedRegex("/BetterJellyfin/(client\\.js|style\\.css|Image/|ThemePresets|UserSettings|Ping|Accounts/Me$|Signup/|Security/|Mail/MyAddress|Mail/MyNotices|Mail/Images/)", RegexOptions.IgnoreCase)]
    private static partial Regex GuestArea();

    /// <summary>
    /// Eine Kennung im Pfad, mit Bindestrichen oder ohne.
    /// </summary>
    [GeneratedRegex(@"(?<=/)[0-9a-fA-F]{8}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{12}(?=/|$)")]
    private static partial Regex GuidInPath();

    // Abruf eines Mediums oder seiner Wiedergabeinformationen; Untertitel und Anhänge zählen nicht.
    [GeneratedRegex("/(Videos|Audio)/(?<id>[0-9a-fA-F-]{32,36})/(?!Subtitles|Attachments)|/Items/(?<id>[0-9a-fA-F-]{32,36})/PlaybackInfo$", RegexOptions.IgnoreCase)]
    private static partial Regex MediaPath();

    // Medien, Bilder, Dateien und der eigene Zweig werden nicht gefiltert.
    [GeneratedRegex("/(Videos|Audio)/|/Images/|/Subtitles|/Attachments|/Download$|/File$|/Trickplay/|/BetterJellyfin/", RegexOptions.IgnoreCase)]
    private static partial Regex RawResponse();

    // Die Ergebnisliste, in dieser oder der alten Form; Ordner, Bibliotheken und Einzelteile fallen nicht darunter.
    [GeneratedRegex("(/Users/[0-9a-fA-F-]{32,36})?/Items$", RegexOptions.IgnoreCase)]
    private static partial Regex ItemList();
}
