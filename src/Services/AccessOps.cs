/*
 * Turns stored access profiles into decisions and into account settings. Expand resolves a profile
 * into an AccessView, Facts describes one item in the same terms, and AccessRules.Allowed compares
 * the two. AccessGuard sits in front of the request pipeline, rejects requests naming a forbidden
 * id and filters GET responses using one cached view per user. Patch rewrites an account's library
 * folder list from its profile. AccessWatcher applies it to every active profile every ten minutes
 * and registers itself per data folder, so ApplyAccess can apply it whenever an account's policy
 * is written back. Administrators are skipped by the guard and the sweep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Data;
using Jellyfin.Data.Enums;
using Jellyfin.Database.Implementations.Enums;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Users;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Werkzeuge der Zugriffsprofile: Bibliotheken, Modus, Inhalte und die aufgelöste Regelsicht.</summary>
public static class AccessOps
{
    /// <summary>
    /// Hex digits without hyphens, the same form the guard uses to look up user profiles by id.
    /// </summary>
    private static string Key(Guid id) => id.ToString("N");

    /// <summary>Alle Bibliotheken des Servers.</summary>
    public static IEnumerable<CollectionFolder> Libraries(ILibraryManager library)
        => library.GetUserRootFolder().Children.OfType<CollectionFolder>();

    /// <summary>allow oder block; alles andere ist off.</summary>
    public static string NormalizeMode(string? mode)
    {
        // Trimming and lower-casing make the check tolerant: " Allow " becomes "allow", while
        // null, empty or any other word such as "deny" becomes "off".
        var m = (mode ?? string.Empty).Trim().ToLowerInvariant();
        return m is "allow" or "block" ? m : "off";
    }

    public static bool IsMedia(BaseItem item) => TempOps.IsMedia(item);

    /// <summary>Löst ein Profil auf: Einträge, Bibliotheken, Künstler und (für allow) die Ordner über den Einträgen.</summary>
    public static AccessView Expand(ILibraryManager library, AccessProfile p)
    {
        // Only a mode of exactly "allow" gives an allow view; "block", "off" or anything not
        // normalized all give Allow = false.
        var v = new AccessView { Allow = p.Mode == "allow" };
        v.Libraries.UnionWith(p.Libraries);
        v.Items.UnionWith(p.Items);
        // Unparsable or deleted ids stay in Items as raw strings, but they contribute no artists
        // and no parents.
        foreach (var raw in p.Items)
        {
            if (!Guid.TryParse(raw, out var id) || library.GetItemById(id) is not { } item)
            {
                continue;
            }

            // Artists are collected by name, the form in which Facts reports the artists of tracks
            // and albums.
            if (item is MusicArtist)
            {
                v.Artists.Add(item.Name);
            }

            // Every listed item adds all of its ancestors, whatever the mode.
            v.Parents.UnionWith(Facts(library, item).Ancestors);
        }

        return v;
    }

    /// <summary>Was ein Eintrag für die Entscheidung ist.</summary>
    public static AccessFacts Facts(ILibraryManager library, BaseItem item)
    {
        // The library list is copied so the two additions below cannot change what TempOps
        // returned.
        var t = TempOps.Facts(library, item, true);
        var libraries = t.Libraries.ToList();
        // A library folder counts as belonging to itself, so a profile listing that library also
        // matches the folder item.
        if (item is CollectionFolder)
        {
            libraries.Add(Key(item.Id));
        }

        // Live TV channels and programs fall under the AccessRules.LiveTv entry, the same entry
        // Patch uses to switch live TV access.
        if (item is LiveTvChannel or LiveTvProgram)
        {
            libraries.Add(AccessRules.LiveTv);
        }

        // Track artists come first, then album artists. For example, Artists [A] and AlbumArtists
        // [B] give [A, B]. Items without IHasArtist get an empty list.
        var artists = item is IHasArtist a ? a.Artists.Concat(item is IHasAlbumArtist aa ? aa.AlbumArtists : Array.Empty<string>()).ToList() : new List<string>();
        return new AccessFacts(Key(item.Id), t.Ancestors, libraries, t.Primary, artists);
    }

    /// <summary>Darf der Nutzer mit diesem Profil den Eintrag sehen? Personen, Genres, Ansichten und Unbekanntes bleiben frei.</summary>
    public static bool Allowed(ILibraryManager library, AccessView view, Guid id)
    {
        var item = library.GetItemById(id);
        // Unknown ids and non-media items such as people, genres and views are always let through;
        // only media items and library folders reach the rule check.
        return item == null || (!IsMedia(item) && item is not CollectionFolder) || AccessRules.Allowed(view, Facts(library, item));
    }

    /// <summary>Setzt die Bibliotheksfreigabe des Kontos nach dem Profil; off gibt die gemerkten Werte zurück.</summary>
    public static void Patch(ILibraryManager library, UserPolicy policy, AccessProfile p)
    {
        // For an inactive profile, the stored settings are restored only if a previous
        // EnableAllFolders value was remembered; otherwise the policy is left untouched.
        if (!AccessStore.Active(p))
        {
            if (p.PrevAllFolders is { } all)
            {
                policy.EnableAllFolders = all;
                policy.EnabledFolders = p.PrevFolders.Select(Guid.Parse).ToArray();
            }

            return;
        }

        // Entries that are not GUIDs are dropped here, and Guid.Empty is dropped with them.
        var chosen = new HashSet<Guid>(p.Libraries.Select(l => Guid.TryParse(l, out var g) ? g : Guid.Empty).Where(g => g != Guid.Empty));
        // In allow mode, each listed item also enables the libraries that contain it, so a single
        // allowed title is reachable without allowing its whole library.
        if (p.Mode == "allow")
        {
            foreach (var raw in p.Items)
            {
                if (Guid.TryParse(raw, out var id) && library.GetItemById(id) is { } item)
                {
                    chosen.UnionWith(library.GetCollectionFolders(item).Select(f => f.Id));
                }
            }
        }
        else
        {
            // In block mode the set is inverted against all libraries. With libraries A, B and C
            // and B blocked, the account gets A and C.
            chosen = Libraries(library).Select(f => f.Id).Where(f => !chosen.Contains(f)).ToHashSet();
        }

        // Turning off all-folders access makes the explicit list the only thing that grants
        // libraries.
        policy.EnableAllFolders = false;
        policy.EnabledFolders = chosen.ToArray();
        // Live TV access changes only when the profile lists the live TV entry: allow turns it on,
        // block turns it off.
        if (p.Libraries.Contains(AccessRules.LiveTv))
        {
            policy.EnableLiveTvAccess = p.Mode == "allow";
        }
    }
}

/// <summary>Eine berechnete Änderung der Freigaben eines Kontos.</summary>
public sealed record AccessPolicyChange(string Key, UserPolicy Policy);

public static class AccessPathsExtensions
{
    /// <summary>Rechnet das gespeicherte Profil in die Freigaben um und schreibt sie über die Verwaltung der Konten zurück.</summary>
    public static Task ApplyAccess(this IApplicationPaths paths, AccessPolicyChange change)
    {
        // Nothing happens unless a watcher was registered for this data folder and the key is a
        // GUID.
        if (!AccessWatcher.Running.TryGetValue(paths, out var watcher) || !Guid.TryParse(change.Key, out var id))
        {
            return Task.CompletedTask;
        }

        // Without a stored profile, the policy is written back exactly as it was given.
        if (AccessStore.Read(paths).Users.TryGetValue(change.Key, out var p))
        {
            AccessOps.Patch(watcher.Library, change.Policy, p);
        }

        return watcher.Users.UpdatePolicyAsync(id, change.Policy);
    }
}

/// <summary>
/// Adding the guard before calling next places it ahead of every middleware registered later.
/// </summary>
public class AccessStartupFilter : IStartupFilter
{
    public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
    {
        app.UseMiddleware<AccessGuard>();
        next(app);
    };
}

/// <summary>Hält Konten mit Zugriffsprofil von allem fern, was das Profil nicht erlaubt, und filtert ihre Listen.</summary>
public partial class AccessGuard
{
    private readonly RequestDelegate _next;

    public AccessGuard(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context, IAuthService auth, IApplicationPaths paths, ILibraryManager library)
    {
        // The fast path skips authentication entirely when no account has an active profile, or
        // when the path is the web client, the socket, a public query or the plugin's own branch.
        var path = context.Request.Path.Value ?? string.Empty;
        var data = AccessStore.Read(paths);
        if (!data.Users.Values.Any(AccessStore.Active) || Skip().IsMatch(path))
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        // Failed authentication is swallowed; info stays null and the request continues unchecked.
        AuthorizationInfo? info = null;
        try
        {
            info = await auth.Authenticate(context.Request).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Ohne gültige Anmeldung entscheidet Jellyfin selbst.
        }

        // Only signed-in users count; API-key requests get no key and pass.
        var key = info is { IsAuthenticated: true, IsApiKey: false } ? info.UserId.ToString("N") : null;
        if (key == null || !data.Users.TryGetValue(key, out var profile) || !AccessStore.Active(profile)
            || info!.User?.HasPermission(PermissionKind.IsAdministrator) == true)
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        // The view is cached per user, and SweepAsync clears that cache.
        var view = AccessCache.Get(library, key, profile);
        // The per-request memo means an id met both in the path and in the response body is
        // checked only once.
        var seen = new Dictionary<Guid, bool>();
        bool IsAllowed(Guid id)
        {
            if (!seen.TryGetValue(id, out var ok))
            {
                seen[id] = ok = AccessOps.Allowed(library, view, id);
            }

            return ok;
        }

        // Candidates come from GUID-shaped path segments and from comma-separated values of the
        // listed query parameters. For example, /Items/<id>?parentId=<a>,<b> yields three
        // candidates.
        var ids = IdInPath().Matches(path).Select(m => m.Value)
            .Concat(new[] { "parentId", "itemId", "seriesId", "seasonId", "mediaSourceId", "startItemId" }
                .SelectMany(q => context.Request.Query[q].SelectMany(v => (v ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))));
        // Values that are not GUIDs are ignored; a single forbidden id denies the whole request.
        if (ids.Any(raw => Guid.TryParse(raw, out var id) && !IsAllowed(id)))
        {
            await TempGuard.Deny(context, "Dieser Titel ist nicht freigegeben.").ConfigureAwait(false);
            return;
        }

        // Non-GET requests and media, image and file paths have already passed the id check, so
        // they go through without body filtering.
        if (!HttpMethods.IsGet(context.Request.Method) || Raw().IsMatch(path))
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        // Remaining GET responses are filtered item by item with the same memoized check.
        await TempGuard.FilterResponse(context, _next, IsAllowed).ConfigureAwait(false);
    }

    // Die Oberfläche, der Socket, die öffentlichen Abfragen und der eigene Zweig bleiben ungeprüft.
    [GeneratedRegex("/web(/|$)|/socket$|/System/(Info/Public|Ping)$|/BetterJellyfin/", RegexOptions.IgnoreCase)]
    private static partial Regex Skip();

    /// <summary>
    /// A match must follow a slash and end at a slash or at the end of the path; hyphens are
    /// optional, so both id forms are caught.
    /// </summary>
    [GeneratedRegex(@"(?<=/)[0-9a-fA-F]{8}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{12}(?=/|$)")]
    private static partial Regex IdInPath();

    // Medien, Bilder und Dateien werden nicht gefiltert.
    [GeneratedRegex("/(Videos|Audio)/|/Images/|/Subtitles|/Attachments|/Download$|/File$|/Trickplay/", RegexOptions.IgnoreCase)]
    private static partial Regex Raw();
}

/// <summary>
/// Hält die Bibliotheksfreigaben der Konten mit Zugriffsprofil auf Stand (auch für neu angelegte Bibliotheken)
/// und gibt der Verwaltung das Zurückschreiben frei.
/// </summary>
public sealed class AccessWatcher : BackgroundService
{
    // Für das Zurückschreiben aus der Verwaltung (ApplyAccess), je Datenordner.
    internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IApplicationPaths, AccessWatcher> Running = new();
    /// <summary>
    /// The user and library managers are exposed through Users and Library so ApplyAccess can reuse
    /// them.
    /// </summary>
    private readonly IApplicationPaths _paths;
    private readonly IUserManager _users;
    private readonly ILibraryManager _library;
    private readonly ILogger<AccessWatcher> _logger;

    internal IUserManager Users => _users;

    internal ILibraryManager Library => _library;

    public AccessWatcher(IApplicationPaths paths, IUserManager users, ILibraryManager library, ILogger<AccessWatcher> logger)
    {
        _paths = paths;
        _users = users;
        _library = library;
        _logger = logger;
        // Registration happens in the constructor; a later watcher for the same paths replaces the
        // earlier one, and the weak table does not keep the paths object alive.
        Running.AddOrUpdate(paths, this);
    }

    /// <summary>
    /// Sweeps run once at start and then every ten minutes. A failed sweep is logged and the loop
    /// continues; cancellation during the wait ends the loop.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await SweepAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Better-Jellyfin: Zugriffsprofile konnten nicht angewendet werden");
            }

            try
            {
                await Task.Delay(TimeSpan.FromMinutes(10), stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>Wendet jedes aktive Profil auf die Freigaben seines Kontos an.</summary>
    public async Task SweepAsync()
    {
        // Clearing the cache first makes the guard rebuild views from the current profiles and
        // library contents.
        AccessCache.Clear();
        // The active profiles are copied into a list before the loop starts.
        foreach (var (key, p) in AccessStore.Read(_paths).Users.Where(u => AccessStore.Active(u.Value)).ToList())
        {
            // Keys that are not GUIDs, unknown users and administrators are skipped.
            if (Guid.TryParse(key, out var id) && _users.GetUserById(id) is { } user && !user.HasPermission(PermissionKind.IsAdministrator))
            {
                // The current policy is read, patched and written back, so settings the profile
                // does not touch are kept.
                var policy = _users.GetUserDto(user).Policy;
                AccessOps.Patch(_library, policy, p);
                await _users.UpdatePolicyAsync(id, policy).ConfigureAwait(false);
            }
        }
    }
}
