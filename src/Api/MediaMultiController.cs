/*
 * Serves admin-only HTTP endpoints for a multi-instance page: a summary of this server and its
 * paired instances, statistics pulled live from one instance, a catalog refresh and a library
 * rescan. Each request reads the settings fresh from MediaStore and MultiStore. Jellyfin's
 * libraries come from Libraries, which both the summary and the rescan use. The two POST actions
 * share one static set of busy keys, so a second identical action is turned away while the first
 * is still running. Successful actions are written to the activity log under the calling admin's
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Jellyfin.Data.Enums;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Jellyfin.Plugin.BetterJellyfin.Services.Media;

namespace Jellyfin.Plugin.BetterJellyfin.Api
{
    /// <summary>
    /// The RequiresElevation policy on the class applies to every action, so only elevated users
    /// reach any of these endpoints.
    /// </summary>
    [ApiController]
    [Route("BetterJellyfin/Media")]
    [Authorize(Policy = "RequiresElevation")]
    public class MediaMultiController : ControllerBase
    {
        private readonly MediaBrowser.Common.Configuration.IApplicationPaths _paths;
        private readonly IUserManager _users;
        private readonly ILibraryManager _library;

        private readonly IProviderManager _providers;
        private readonly MediaBrowser.Model.IO.IFileSystem _fileSystem;
        private readonly MediaBrowser.Controller.IServerApplicationHost _host;
        private readonly MultiCatalogService _catalog;
        private readonly MultiProfileService _profiles;

        public MediaMultiController(MediaBrowser.Common.Configuration.IApplicationPaths paths, IUserManager users, ILibraryManager library,
            IProviderManager providers, MediaBrowser.Model.IO.IFileSystem fileSystem, MediaBrowser.Controller.IServerApplicationHost host,
            MultiCatalogService catalog, MultiProfileService profiles)
        {
            _paths = paths; _users = users; _library = library;
            _providers = providers; _fileSystem = fileSystem; _host = host;
            _catalog = catalog; _profiles = profiles;
        }
        /// <summary>
        /// Name of the caller for the activity log: the Jellyfin-UserId claim is parsed as a Guid
        /// and looked up, giving "?" when the claim is missing, is not a Guid, or names no known
        /// user.
        /// </summary>
        private string Admin()
        {
            var user = Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var id) ? _users.GetUserById(id) : null;
            return user == null ? "?" : user.Username;
        }

        /// <summary>
        /// Static, so it is shared by every request, since a new controller is created for each
        /// one; all access goes through Claim and Free under a lock on the set itself.
        /// </summary>
        private static readonly HashSet<string> Busy = new();

        /// <summary>
        /// Returns false when the key is already held; a caller that gets true must call Free in a
        /// finally block, or the key stays blocked until the process restarts.
        /// </summary>
        private static bool Claim(string key) { lock (Busy) return Busy.Add(key); }
        private static void Free(string key) { lock (Busy) Busy.Remove(key); }

        // Capital letter at the start; the rest stays as Jellyfin has it.
        private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

        // --- Ordner für diese Instanz -------------------------------------
        //
        // Jellyfin's libraries with their normalized folders. A library whose
        // folders all lie under Better'Fin's own mirror is marked.
        private List<(string Id, string Name, string Kind, List<string> Paths, bool IsMirror)> Libraries()
        {
            // A library is marked as a mirror only if it has at least one location and every
            // normalized location lies under this root; a library with no locations is never a
            // mirror.
            var root = MultiCatalogStore.MirrorRoot(_paths);

            return _library.GetVirtualFolders().Select(f =>
            {
                var paths = (f.Locations ?? Array.Empty<string>()).Select(MediaPaths.Norm).ToList();
                // Kind is an empty string when Jellyfin reports no collection type.
                return (Id: f.ItemId, Name: f.Name, Kind: f.CollectionType?.ToString() ?? "",
                    Paths: paths, IsMirror: paths.Count > 0 && paths.All(l => MediaPaths.Under(l, root)));
            }).ToList();
        }

        public class PathBody
        {
            public string? App { get; set; }
            public string? Instance { get; set; }
            public string? ArrRoot { get; set; }
            public string? Local { get; set; }
            // Ids of the paired instances this folder is shared with.
            public List<string>? SharedWith { get; set; }
        }

        private int CountIn(string folderId, BaseItemKind kind)
        {
            // Library ids that are not Guids count as zero instead of failing the whole summary.
            if (!Guid.TryParse(folderId, out var id))
                return 0;

            // Counts only real items (non-virtual) of the given kind anywhere below the library,
            // at any depth.
            return _library.GetCount(new InternalItemsQuery
            {
                IncludeItemTypes = new[] { kind }, Recursive = true,
                IsVirtualItem = false, AncestorIds = new[] { id }
            });
        }

        // --- Multi-Jellyfin ------------------------------------------------

        [HttpGet("Multi")]
        public ActionResult<object> Multi()
        {
            // no-store keeps the browser from showing an older snapshot of instance state.
            Response.Headers.CacheControl = "no-store";
            var s = MediaStore.Read(_paths);
            // With the media feature switched off, the page gets only this flag and none of the
            // Multi data.
            if (!s.Enabled) return new { enabled = false };
            var m = MultiStore.Read(_paths);

            var stats = _profiles.Stats(true);
            // Four count queries run for every library, so the cost of this call grows with the
            // number of libraries.
            var libraries = Libraries().Select(l => new { id = l.Id, name = l.Name, type = l.Kind, locations = l.Paths, mirrored = l.IsMirror,
                movies = CountIn(l.Id, BaseItemKind.Movie), series = CountIn(l.Id, BaseItemKind.Series),
                episodes = CountIn(l.Id, BaseItemKind.Episode), albums = CountIn(l.Id, BaseItemKind.MusicAlbum) }).ToList();
            // The own row uses the configured display name, or the server's friendly name when
            // that is empty; revoked instances are left out of the list.
            return new
            {
                enabled = true,
                multi = m.Enabled,
                // Own version and contribution - the own-instance row.
                self = new
                {
                    id = m.InstanceId, name = m.DisplayName.Length > 0 ? m.DisplayName : _host.FriendlyName, mode = m.Mode,
                    version = _host.ApplicationVersionString, plugin = Plugin.Instance?.Version.ToString(),
                    libraries,
                    volumes = stats.Volumes.Select(v => new { label = v.Label, total = v.Total, free = v.Free }).ToList(),
                    users = stats.Users, playing = stats.Playing
                },
                instances = m.Instances.Where(i => !i.Revoked).Select(i => new
                {
                    id = i.Id, name = i.Name, label = i.Label, paired = i.Paired, on = i.Enabled,
                    status = i.Status, lastError = i.LastError, lastCheck = i.LastCheck,
                    lastContact = i.LastContact, offlineSince = i.OfflineSince, maintenanceUntil = i.MaintenanceUntil,
                    version = i.RemoteVersion, mode = i.RemoteMode,
                    tls = i.TlsStatus, tlsExpires = i.TlsExpires,
                    libraries = i.Libraries.Select(l => l.Name).ToList(),
                    import = i.Import, shareOut = i.ShareOut.Count,
                    catalogCount = i.CatalogCount, lastCatalog = i.LastCatalog, catalogError = i.CatalogError,
                    shareStats = i.ShareStats,

                    // The local folders this server shares with the instance.
                    sharedFolders = s.Paths.Where(p => p.SharedWith.Contains(i.Id)).Select(p => p.Local).Distinct().ToList()
                }).ToList()
            };
        }

        // Everything on this page about one instance, from ITS own database.
        // Fetched per instance rather than inside /Multi, so the table
        // shows a dash until they arrive instead of blocking the page.
        [HttpGet("Multi/{id}/Stats")]
        public async Task<ActionResult<object>> InstanceStats([FromRoute] string id, CancellationToken token)
        {
            Response.Headers.CacheControl = "no-store";
            var multi = MultiStore.Read(_paths);
            // Only paired, non-revoked instances can be asked; an unknown id gets the same answer
            // as an unpaired one.
            var i = multi.Instances.Find(x => x.Id == id && x.Paired && !x.Revoked);
            if (i == null)
                return new { ok = false, message = "Diese Instanz ist nicht gekoppelt." };

            // The whole call is capped at ten seconds, wherever the other
            // side is stuck.
            using var guard = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The linked source is cancelled either when the client aborts or after ten seconds,
            // whichever comes first.
            guard.CancelAfter(TimeSpan.FromSeconds(10));
            var data = await _profiles.PullAsync(multi, i, guard.Token).ConfigureAwait(false);

            // A null result is treated as no answer; a result without Stats means the instance
            // answered but does not share its figures.
            if (data == null)
                return new { ok = false, message = "Die Instanz antwortet nicht." };
            var s = data.Stats;
            if (s == null)
                return new { ok = false, message = "Diese Instanz gibt ihre Kennzahlen nicht frei." };
            return new
            {
                ok = true,
                movies = s.Movies, series = s.Series, episodes = s.Episodes,
                users = s.Users, playing = s.Playing,
                volumes = s.Volumes.Select(v => new { label = v.Label, total = v.Total, free = v.Free }).ToList()
            };
        }

        // The Multi page's own "Abgleichen": refreshes the catalog right away.
        [HttpPost("Multi/Sync")]
        public async Task<ActionResult<object>> Sync(CancellationToken token)
        {
            // Checked before claiming the key, so a disabled server never holds "sync".
            if (!MultiStore.Read(_paths).Enabled)
                return new { ok = false, message = "Multi-Jellyfin ist auf diesem Server nicht eingeschaltet." };
            // Only one sync can run at a time across all requests; a second call made while
            // RefreshAsync is still awaited gets the "already running" message.
            if (!Claim("sync"))
                return new { ok = false, message = "Der Abgleich läuft schon." };
            try
            {
                // If the refresh throws or is cancelled, no log entry is written, and the finally
                // block still releases the key.
                await _catalog.RefreshAsync(token).ConfigureAwait(false);
                MediaActivityLog.Add(_paths, Admin(), "multi", "Alle Instanzen", true, "Abgleich gestartet");
                return new { ok = true, message = "Abgleich läuft. Neue Titel erscheinen, sobald Jellyfin die Shared-Bibliothek eingelesen hat." };
            }
            finally { Free("sync"); }
        }

        // Queues a metadata refresh of one library, so folders added since
        // Jellyfin's last scan show up.
        [HttpPost("Library/{id}/Scan")]
        public ActionResult<object> Scan([FromRoute] string id)
        {
            // by id, two libraries can share a name across the mounts
            var l = Libraries().FirstOrDefault(l => l.Id == id);
            // FirstOrDefault on a tuple gives the default tuple when nothing matches, so a null Id
            // means no such library; the id must also parse as a Guid for the item lookup.
            if (l.Id == null || !Guid.TryParse(id, out var guid))
                return new { ok = false, message = "Diese Bibliothek gibt es nicht." };
            var folder = _library.GetItemById(guid);
            if (folder == null)
                return new { ok = false, message = "Diese Bibliothek gibt es nicht." };
            // The key is per library, so different libraries can be scanned at the same time.
            if (!Claim("scan:" + id))
                return new { ok = false, message = "Das Einlesen läuft schon." };
            try
            {
                // Default refresh modes without ReplaceAll keep existing metadata and images and
                // let Jellyfin pick up new folders; the refresh goes into Jellyfin's queue at high
                // priority.
                _providers.QueueRefresh(folder.Id, new MetadataRefreshOptions(new DirectoryService(_fileSystem))
                {
                    MetadataRefreshMode = MetadataRefreshMode.Default, ImageRefreshMode = MetadataRefreshMode.Default,
                    ReplaceAllMetadata = false, ReplaceAllImages = false
                }, RefreshPriority.High);
                MediaActivityLog.Add(_paths, Admin(), "library", l.Name, true, "Wird neu eingelesen");
                return new { ok = true, message = $"„{l.Name}“ wird neu eingelesen." };
            }
            finally { Free("scan:" + id); }
        }
    }
}
