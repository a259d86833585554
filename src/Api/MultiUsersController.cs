/*
 * Builds an administrator view of user accounts across this instance, the central directory and
 * every paired peer, and carries lock, unlock and block requests between instances. The admin
 * endpoints read the stored MultiData, query eligible peers in parallel through MultiClient, and
 * report a peer that fails or answers unreadably under problems instead of failing the whole
 * response. The Peer endpoints are the receiving side of the same exchange: they identify the
 * caller from a request item and answer only when a matching instance record exists. Local lock
 * and unlock go through ApplyLocal, which records in PeerLocks which peer locked an account, so a
 * peer can later undo only its own locks. Remote profile images are kept in a static cache for
 * thirty minutes, and failed fetches are remembered as empty entries.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using Jellyfin.Data;
using Jellyfin.Database.Implementations.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Sammelansicht über alle Instanzen: zentrale Konten und Konten auf
/// gekoppelten Instanzen in einer Liste. Peer-Antworten holen wir pro Instanz
/// und behandeln sie wie Fremdeingabe — was wir nicht verstehen, bleibt weg.
/// </summary>
[ApiController]
[Route("BetterJellyfin/Multi")]
public class MultiUsersController(MediaBrowser.Common.Configuration.IApplicationPaths paths,
    MediaBrowser.Controller.Library.IUserManager users,
    MediaBrowser.Controller.Session.ISessionManager sessions,
    MediaBrowser.Controller.Library.ILibraryManager library,
    MultiLiveTvService live)
    : ControllerBase
{
    /// <summary>
    /// Relative paths sent through MultiClient to the other instance; they match the Peer/Users,
    /// Peer/UserAction and Peer/Blocks routes of this controller.
    /// </summary>
    private const string PeerUsersPath = "/BetterJellyfin/Multi/Peer/Users";
    private const string PeerActionPath = "/BetterJellyfin/Multi/Peer/UserAction";
    private const string PeerBlocksPath = "/BetterJellyfin/Multi/Peer/Blocks";
    /// <summary>
    /// Caps how many users are taken from one peer answer, and also how many entries the image
    /// cache holds before it is cleared.
    /// </summary>
    private const int MaxRemoteUsers = 2000;

    /// <summary>
    /// Writes camelCase and reads property names in any case, so peer bodies bind even if their
    /// casing differs; the same options serve sending and reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Gesehene Profilbilder: Schlüssel, Zeit und Inhalt. Bilder sind klein und je Nutzer genau eins.</summary>
    private static readonly ConcurrentDictionary<string, (DateTime At, byte[] Data, string Type)> Images = new();

    /// <summary>
    /// The user id is appended to this path in "N" format (32 hex digits, no dashes).
    /// </summary>
    private const string PeerImagePath = "/BetterJellyfin/Multi/Peer/UserImage/";
    /// <summary>
    /// One MiB limit, checked against file size, download length and decoded image data.
    /// </summary>
    private const int MaxImageBytes = 1024 * 1024;

    /// <summary>Wer kommt von einem gekoppelten Peer? Sonst null — dann sind es die eigenen Pfade.</summary>
    private string? Peer()
        => HttpContext.Items["bj.multi.peer"] as string;

    private bool IsAdmin(Jellyfin.Database.Implementations.Entities.User u)
        => u.HasPermission(PermissionKind.IsAdministrator);

    /// <summary>
    /// Reads the flag from the policy of a freshly built user DTO, so each call builds a whole DTO.
    /// </summary>
    private bool IsDisabled(Jellyfin.Database.Implementations.Entities.User u)
        => users.GetUserDto(u).Policy.IsDisabled;

    /// <summary>Eigene Konten dieser Instanz — bewusst ohne das zentrale Pseudokonto.</summary>
    private List<MultiRemoteUser> LocalUsers(MultiData d)
    {
        // Shadow LocalIds are compared with Id.ToString("N"), so both must use the dash-free
        // 32-digit form, or a shadow-backed account would show as independent.
        var central = d.Shadows.Select(s => s.LocalId).ToHashSet(StringComparer.Ordinal);
        // Image holds the profile image's last-modified ticks as invariant text, or an empty
        // string when the account has no image.
        return users.GetUsers()
            .Select(u => new MultiRemoteUser
            {
                Id = u.Id.ToString("N"),
                Name = u.Username,
                Admin = IsAdmin(u),
                Disabled = IsDisabled(u),
                // Ein verwaistes Maskenkonto (Shadow gelöscht) muss als eigenständig gelten — Central würde sonst einen Button ohne Aktion an einem schon gesperrten Konto anbieten
                Central = central.Contains(u.Id.ToString("N")),
                Image = u.ProfileImage is { } img ? img.LastModified.Ticks.ToString(CultureInfo.InvariantCulture) : string.Empty,
            })
            .ToList();
    }

    /// <summary>
    /// Ein eigenes Konto sperren oder entsperren. Liefert einen Fehlertext oder null.
    /// Kommt der Auftrag von einem Peer, darf er nur entsperren, was er selbst gesperrt hat.
    /// </summary>
    private async Task<string?> ApplyLocal(MultiData d, string userKey, string action, string? sender)
    {
        // An unparsable key and an unknown id produce the same message.
        if (!Guid.TryParse(userKey, out var id) || users.GetUserById(id) is not { } user)
        {
            return "Dieses Konto gibt es nicht.";
        }
        // Normalised so that "0f8e…" and "0f8e-…" input both match Shadows and PeerLocks entries.
        var key = id.ToString("N");

        if (!MultiUserRules.Touchable(IsAdmin(user), d.Shadows.Exists(s => s.LocalId == key)))
        {
            return "Administratoren und zentrale Konten lassen sich hier nicht ändern.";
        }

        if (action == "lock")
        {
            // Read before locking: a peer is recorded as the locker only when the account was
            // enabled beforehand, so locking an already disabled account gives that peer no right
            // to unlock it.
            var wasDisabled = IsDisabled(user);
            await TempOps.LockAsync(users, sessions, id).ConfigureAwait(false);
            // After the lock, outstanding stream tickets for the account are revoked as well.
            MultiStreamTickets.Shared.Revoke(id);
            if (sender != null && !wasDisabled)
            {
                MultiStore.Update(paths, x => x.PeerLocks[key] = sender);
            }
            return null;
        }

        // Only peer requests face the ownership check; an admin request (sender null) may unlock
        // any touchable account.
        if (sender != null && !MultiUserRules.MayUnlock(d, sender, key))
        {
            return "Dieses Konto wurde nicht von dieser Instanz gesperrt.";
        }
        // Unlocks by clearing IsDisabled on the current policy and writing the whole policy back,
        // so its other settings stay unchanged.
        var policy = users.GetUserDto(user).Policy;
        policy.IsDisabled = false;
        await users.UpdatePolicyAsync(id, policy).ConfigureAwait(false);
        // Any successful unlock removes the ownership record, including an unlock started by the
        // local admin.
        MultiStore.Update(paths, x => x.PeerLocks.Remove(key));
        return null;
    }

    /// <summary>Titelsuche für die Sperrung einzelner Filme — über alle Medienordner, unabhängig von Bibliotheksrechten serverweit.</summary>
    [HttpGet("Admin/AllUsers/Titles")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> Titles([FromQuery] string? q, [FromServices] MultiCatalogService catalog)
    {
        // A null query counts as empty; under two characters an empty list is returned without
        // searching, and longer terms are cut to 80 characters.
        var term = (q ?? string.Empty).Trim();
        if (term.Length < 2)
        {
            return new List<object>();
        }
        return catalog.OwnTitles(term.Length > 80 ? term[..80] : term);
    }

    /// <summary>Was kam zuletzt worüber — mit Instanz- und Konto-Namen, damit die Oberfläche selbst nachschlagen kann.</summary>
    [HttpGet("Admin/AllUsers/History")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> History([FromQuery] string? instanceId, [FromQuery] string? userId, [FromQuery] int limit = 200)
    {
        var d = MultiStore.Read(paths);
        // Grouping first keeps duplicate instance ids from making ToDictionary throw; the first
        // name of each id wins.
        var names = d.Instances.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First().Name);
        // A missing or unparsable user id means no user filter; limit is clamped, so 0 becomes 1
        // and 5000 becomes 1000.
        string? user = Guid.TryParse(userId, out var g) ? g.ToString("N") : null;
        return MultiHistory.Read(paths, instanceId, user, limit: Math.Clamp(limit, 1, 1000))
            .Select(e => new
            {
                instance = e.Instance,
                instanceName = names.GetValueOrDefault(e.Instance, string.Empty),
                e.User, e.Name, e.Item, e.Title, e.Kind, e.Start, e.Last, e.Count,
            })
            .ToList();
    }

    /// <summary>Zentrale Konten plus alle Konten der gekoppelten Instanzen.</summary>
    [HttpGet("Admin/AllUsers")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> AllUsers([FromQuery] bool local, CancellationToken token)
    {
        var d = MultiStore.Read(paths);
        var central = new List<object>();
        var problems = new List<object>();
        // An empty DisplayName falls back to a fixed label.
        string home = d.DisplayName.Length > 0 ? d.DisplayName : "Diese Instanz";

        // Shadow-backed accounts are left out here because they appear among the central directory
        // users added next.
        foreach (var u in LocalUsers(d).Where(u => !u.Central))
        {
            central.Add(new
            {
                instance = d.InstanceId,
                instanceName = home,
                user = u.Id,
                name = u.Name,
                kind = "local",
                u.Admin, u.Disabled,
                actions = MultiUserRules.Touchable(u.Admin, false) ? new[] { "lock", "unlock" } : Array.Empty<string>(),
            });
        }
        // Directory users count as admin when their resolved permissions contain "admin.full", and
        // as disabled when flagged or holding any lock; no actions are offered for them.
        foreach (var u in d.Users)
        {
            var eff = MultiAccess.Resolve(d, u);
            central.Add(new
            {
                instance = string.Empty,
                instanceName = "Zentrales Verzeichnis",
                user = u.Id,
                name = u.Name,
                kind = "central",
                Admin = eff.Permissions.Contains("admin.full"),
                Disabled = u.Disabled || u.Locks.Count > 0,
                actions = Array.Empty<string>(),
            });
        }

        // With local set, no peer is contacted; liveHome then only reports whether an active
        // paired peer exists.
        var peers = local
            ? new()
            : d.Instances.Where(i => i.Paired && i.Enabled && !i.Revoked).ToList();
        // All peers are queried at once and WhenAll waits for every answer; each call gets its own
        // linked token that fires after eight seconds or when the request is aborted.
        var answers = await Task.WhenAll(peers.Select(async inst =>
        {
            // Ein hängender Peer darf die ganze Sammelansicht nicht blockieren.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(TimeSpan.FromSeconds(8));
            return (inst, r: await MultiClient.SendAsync(paths, d, inst, HttpMethod.Get, PeerUsersPath, null, cts.Token)
                .ConfigureAwait(false));
        })).ConfigureAwait(false);

        // A failed peer becomes a problems entry with its name and error and contributes no users.
        foreach (var (inst, r) in answers)
        {
            if (!r.Ok)
            {
                problems.Add(new { instance = inst.Name, error = r.Error });
                continue;
            }
            MultiRemoteUsers? answer;
            // Malformed JSON becomes null, and a body of literal null deserialises to null too;
            // both end up as "unreadable answer".
            try { answer = JsonSerializer.Deserialize<MultiRemoteUsers>(r.Body, Json); }
            catch (JsonException) { answer = null; }
            if (answer == null)
            {
                problems.Add(new { instance = inst.Name, error = "Unlesbare Antwort" });
                continue;
            }
            // Was die andere Instanz nicht meldet, kann hier gar nicht benutzt werden — also erst gar nicht anbieten.
            string[] actions = answer.Allowed.Where(a => a is "lock" or "unlock").Distinct().ToArray();
            // A peer answering through PeerUsers marks its shadow-backed accounts Central;
            // skipping them keeps central accounts from being listed twice. At most MaxRemoteUsers
            // rows are taken per peer.
            foreach (var u in answer.Users.Where(u => !u.Central).Take(MaxRemoteUsers))
            {
                central.Add(new
                {
                    instance = inst.Id,
                    instanceName = inst.Name,
                    user = u.Id,
                    name = u.Name,
                    kind = MultiUserRules.Kind(inst.RemoteMode),
                    Admin = u.Admin, Disabled = u.Disabled, actions,
                    image = u.Image,
                });
            }
        }

        // Folder ids are normalised to the "N" form and looked up case-insensitively; an ItemId
        // that is not a GUID is used as it stands.
        var folders = library.GetVirtualFolders()
            .ToDictionary(f => Guid.TryParse(f.ItemId, out var x) ? x.ToString("N") : f.ItemId, f => f.Name,
                StringComparer.OrdinalIgnoreCase);
        // shares covers every paired instance, even disabled or revoked ones; ShareOut entries are
        // normalised like the folder keys, and ids of folders no longer present are dropped.
        // blocks flattens the stored UserBlocks of all instances.
        return new
        {
            central,
            problems,
            liveHome = local && d.Instances.Exists(i => i.Paired && i.Enabled && !i.Revoked),
            home = new { id = d.InstanceId, name = home },
            shares = d.Instances.Where(i => i.Paired).Select(i => new
            {
                instance = i.Id,
                instanceName = i.Name,
                actions = i.UserShare,
                hideInMenus = i.HideUserList,
                folders = i.ShareOut
                    .Select(x => Guid.TryParse(x, out var g) ? g.ToString("N") : x)
                    .Where(folders.ContainsKey)
                    .Select(x => new { id = x, name = folders[x] }),
                channels = live.SharedWith(i).Select(c => new { id = c.Id, name = c.Name, number = c.Number }),
            }),
            blocks = d.Instances.SelectMany(i => i.UserBlocks.Select(b => new
            {
                instance = i.Id,
                instanceName = i.Name,
                user = b.Id,
                name = b.Name,
                at = b.At,
                library = b.Libraries,
                title = b.Titles,
                channel = b.Channels,
                b.LiveAll,
            })),
            grantable = MultiUserRules.Grantable,
        };
    }

    /// <summary>Aktion an einem Konto auslösen — das Konto kann auf einer anderen Instanz liegen.</summary>
    [HttpPost("Admin/AllUsers/Action")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Action([FromBody] MultiUserActionInput input, CancellationToken token)
    {
        // Null input fields become empty strings, and anything other than lock or unlock is
        // rejected before the store is read.
        string action = input.Action ?? string.Empty;
        string user = input.UserId ?? string.Empty;
        if (action is not ("lock" or "unlock"))
        {
            return new { ok = false, error = "Unbekannte Aktion." };
        }

        var d = MultiStore.Read(paths);
        // An ordinal match against this instance's own id decides between the local and the remote
        // path.
        bool local = string.Equals(input.InstanceId, d.InstanceId, StringComparison.Ordinal);
        string? error;
        if (local)
        {
            error = await ApplyLocal(d, user, action, null).ConfigureAwait(false);
        }
        else
        {
            // The remote target must be paired and not revoked; unlike the AllUsers query, Enabled
            // is not checked here.
            var inst = d.Instances.Find(i => i.Id == input.InstanceId && i.Paired && !i.Revoked);
            if (inst == null)
            {
                error = "Diese Instanz gibt es nicht.";
            }
            else
            {
                // The camelCase body carries the same userId and action fields that PeerAction
                // reads.
                string body = JsonSerializer.Serialize(new { userId = user, action }, Json);
                var r = await MultiClient.SendAsync(paths, d, inst, HttpMethod.Post, PeerActionPath, body, token)
                    .ConfigureAwait(false);
                // The peer's own reason is not passed on; every non-Ok result becomes one message.
                error = r.Ok ? null : "Die andere Instanz hat abgelehnt oder ist nicht erreichbar.";
            }
        }
        // Both outcomes are audited, with the instance id and the user key as given in the input.
        MultiAudit.Add("user." + action, "admin", "Admin/AllUsers", error == null ? "ok" : "fehler", input.InstanceId + " " + user);
        if (error == null)
        {
            return new { ok = true };
        }
        return new { ok = false, error };
    }

    /// <summary>
    /// Bibliotheken, einzelne Titel und Kanäle für ein Konto einer gekoppelten Instanz sperren oder freigeben.
    /// Die Liste wird hier gespeichert und danach an die Instanz geschickt.
    /// </summary>
    [HttpPost("Admin/AllUsers/Block")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Block([FromBody] MultiUserBlockInput input, CancellationToken token)
    {
        // The user id goes through CleanBlocks as a one-item list; if cleaning drops it,
        // FirstOrDefault yields null.
        string user = MultiUserRules.CleanBlocks([input.UserId ?? string.Empty]).FirstOrDefault()!;
        if (user == null)
        {
            return new { ok = false, error = "Unbekannter Benutzer." };
        }
        string name = (input.Name ?? string.Empty).Trim();
        // Library entries containing a slash are left out.
        var libraries = MultiUserRules.CleanLibraries(input.Libraries).Where(l => !l.Contains('/', StringComparison.Ordinal)).ToList();
        var titles = MultiUserRules.CleanTitles(input.Titles);
        // With LiveAll set, every channel is blocked, so a channel list is not kept.
        var channels = input.LiveAll ? new List<MultiBlockedChannel>() : MultiUserRules.CleanChannels(input.Channels);

        // Update hands back the lambda's result: null when the instance is missing or unpaired,
        // otherwise the block list built from the changed instance.
        Jellyfin.Plugin.BetterJellyfin.Services.MultiBlockList? blockList = MultiStore.Update(paths, d =>
        {
            var inst = d.Instances.Find(i => i.Id == input.InstanceId && i.Paired);
            if (inst == null)
            {
                return null;
            }
            // Any existing entry for the user is removed first, so an instance holds at most one
            // block per user, and unblocking only needs this removal.
            inst.UserBlocks.RemoveAll(b => b.Id == user);
            if (input.Blocked)
            {
                inst.UserBlocks.Add(new MultiUserBlock
                {
                    Id = user,
                    Name = name.Length > 100 ? name[..100] : name,
                    At = DateTime.UtcNow,
                    Libraries = libraries,
                    Titles = titles,
                    Channels = channels,
                    LiveAll = input.LiveAll,
                });
            }
            return MultiBlockList.Of(inst);
        });
        if (blockList == null)
        {
            return new { ok = false, error = "Diese Instanz gibt es nicht oder sie ist nicht gekoppelt." };
        }
        MultiAudit.Add(input.Blocked ? "user.blocked" : "user.unblocked", "admin", "Admin/AllUsers/Block", "ok",
            input.InstanceId + " " + user
            + (libraries.Count > 0 ? " (" + libraries.Count + " Bibliotheken)" : string.Empty)
            + (titles.Count > 0 ? " (" + titles.Count + " Titel)" : string.Empty));

        // The store is read again to send the saved state; when the peer is disabled, revoked or
        // unreachable, the call still returns ok with delivered false, and the list stays stored
        // for PeerBlocks.
        var d = MultiStore.Read(paths);
        var peer = d.Instances.Find(i => i.Id == input.InstanceId);
        var sent = peer is { } && peer.Enabled && !peer.Revoked
            ? await MultiClient.SendAsync(paths, d, peer, HttpMethod.Post, PeerBlocksPath,
                JsonSerializer.Serialize(blockList, Json), token).ConfigureAwait(false)
            : null;
        return new { ok = true, delivered = sent is { Ok: true } };
    }
    /// <summary>
    /// Replaces the cleaned list of actions a paired instance may trigger on local accounts;
    /// PeerUsers returns this list to that peer as Allowed.
    /// </summary>
    [HttpPost("Admin/AllUsers/Share/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> Share([FromRoute] string id, [FromBody] MultiUserShareInput input)
    {
        var actions = MultiUserRules.Clean(input.Actions);
        bool ok = MultiStore.Update(paths, d =>
        {
            var i = d.Instances.Find(x => x.Id == id && x.Paired);
            if (i == null)
            {
                return false;
            }
            i.UserShare = actions;
            // Fehlt der Wert, bleibt die bisherige Einstellung.
            i.HideUserList = input.HideUserList ?? i.HideUserList;
            return true;
        });
        MultiAudit.Add("feature.changed", "admin", "Admin/AllUsers/Share", ok ? "ok" : "fehler", id + " " + string.Join(",", actions));
        if (!ok)
        {
            return new { ok = false, error = "Diese Instanz gibt es nicht oder sie ist nicht gekoppelt." };
        }
        return new { ok = true };
    }

    /// <summary>Die Sperrliste, die diese Instanz für den anfragenden Peer führt.</summary>
    [HttpGet("Peer/Blocks")]
    [AllowAnonymous]
    public ActionResult<object> PeerBlocks()
    {
        // The caller must match a paired, non-revoked instance; unlike ReceiveBlocks, Enabled is
        // not required for reading.
        var d = MultiStore.Read(paths);
        var inst = d.Instances.Find(i => i.Id == Peer());
        if (inst == null || !inst.Paired || inst.Revoked)
        {
            return StatusCode(StatusCodes.Status403Forbidden);
        }
        return MultiBlockList.Of(inst);
    }

    /// <summary>Wird nur vom gekoppelten Peer angenommen. Was wir nicht kennen, bleibt außen vor.</summary>
    [HttpPost("Peer/Blocks")]
    [AllowAnonymous]
    public ActionResult<object> ReceiveBlocks([FromBody] MultiBlockList input)
    {
        // Receiving also requires the instance to be enabled.
        var inst = MultiStore.Read(paths).Instances.Find(i => i.Id == Peer());
        if (inst == null || !inst.Paired || inst.Revoked || !inst.Enabled)
        {
            return StatusCode(StatusCodes.Status403Forbidden);
        }
        // The instance id comes from the stored record of the caller, not from the body, so the
        // lists are applied under the caller's own id.
        MultiUserRules.ApplyBlocks(paths, inst.Id, input.Users, input.Libraries);
        MultiAudit.Add("blocks.received", inst.Domain, "Peer/Blocks", "ok", input.Users.Count.ToString(CultureInfo.InvariantCulture));
        return new { ok = true };
    }

    /// <summary>Profilbild eines eigenen Kontos für den Peer — als Daten, damit er es selbst weiterreichen kann.</summary>
    /// <summary>Die eigenen Konten für den Peer, soweit er sie sehen darf, und was er an ihnen auslösen darf.</summary>
    [HttpGet("Peer/Users")]
    [AllowAnonymous]
    public ActionResult<object> PeerUsers()
    {
        // The null-forgiving access below treats a passing May check as proof that the instance
        // was found.
        var d = MultiStore.Read(paths);
        var inst = d.Instances.Find(i => i.Id == Peer());
        if (!MultiUserRules.May(inst, "view"))
        {
            return StatusCode(StatusCodes.Status403Forbidden);
        }
        return new MultiRemoteUsers { Users = LocalUsers(d), Allowed = inst!.UserShare };
    }

    /// <summary>
    /// Answers NotFound for an unparsable id, an unknown user, a shadow-backed account, a missing
    /// or empty image path, a missing file, or a file over the size limit.
    /// </summary>
    [HttpGet("Peer/UserImage/{id}")]
    [AllowAnonymous]
    public ActionResult<object> PeerUserImage([FromRoute] string id)
    {
        var d = MultiStore.Read(paths);
        if (!MultiUserRules.May(d.Instances.Find(i => i.Id == Peer()), "view"))
        {
            return StatusCode(StatusCodes.Status403Forbidden);
        }
        string? path;
        if (!Guid.TryParse(id, out var key)
            || users.GetUserById(key) is not { } user
            || d.Shadows.Exists(s => s.LocalId == key.ToString("N"))
            || (path = user.ProfileImage?.Path) == null
            || path.Length == 0
            || !System.IO.File.Exists(path)
            || new System.IO.FileInfo(path).Length > MaxImageBytes)
        {
            return NotFound();
        }

        // The format is detected from the content, and the MIME type is looked up from a dummy
        // file name with the detected extension; the bytes travel as Base64 inside JSON.
        byte[] data = System.IO.File.ReadAllBytes(path);
        string? ext = MailImages.Detect(data);
        if (ext == null)
        {
            return NotFound();
        }
        return new
        {
            type = MediaBrowser.Model.Net.MimeTypes.GetMimeType("x." + ext),
            data = Convert.ToBase64String(data),
        };
    }

    /// <summary>Profilbild eines Kontos auf einer gekoppelten Instanz, für 30 Minuten zwischengespeichert.</summary>
    [HttpGet("Admin/AllUsers/Image/{instanceId}/{userId}")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult> RemoteUserImage([FromRoute] string instanceId, [FromRoute] string userId, CancellationToken token)
    {
        if (!Guid.TryParse(userId, out var user))
        {
            return NotFound();
        }

        // The key joins the instance id and the dash-free user id with a slash, e.g.
        // "peerA/0f8e…".
        var key = instanceId + "/" + user.ToString("N");
        // A missing entry or one older than thirty minutes is fetched again; two concurrent
        // requests may both fetch, and the later write wins.
        if (!Images.TryGetValue(key, out var hit) || DateTime.UtcNow - hit.At > TimeSpan.FromMinutes(30))
        {
            var d = MultiStore.Read(paths);
            // An unusable instance returns NotFound without adding a cache entry.
            var inst = d.Instances.Find(i => i.Id == instanceId && i.Paired && i.Enabled && !i.Revoked);
            if (inst == null)
            {
                return NotFound();
            }

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(TimeSpan.FromSeconds(8));
            byte[] data = Array.Empty<byte>();
            string type = string.Empty;
            // Vor 1.6.0.3 kein Peer-Endpoint: das Bild kommt über den öffentlichen Endpoint
            bool old = Version.TryParse(inst.RemoteVersion, out var v) && v < new Version(1, 6, 0, 3);
            var r = old ? null : await MultiClient.SendAsync(paths, d, inst, HttpMethod.Get,
                PeerImagePath + user.ToString("N"), null, cts.Token).ConfigureAwait(false);
            if (old)
            {
                (data, type) = await PublicImage(d, inst, user, cts.Token).ConfigureAwait(false);
            }
            else if (r!.Ok)
            {
                try
                {
                    // The peer endpoint answers with a type field and a Base64 data field; any
                    // parse or decode failure leaves the data empty.
                    using var doc = JsonDocument.Parse(r.Body);
                    data = Convert.FromBase64String(doc.RootElement.GetProperty("data").GetString() ?? string.Empty);
                    type = doc.RootElement.GetProperty("type").GetString() ?? string.Empty;
                }
                catch (Exception e) when (e is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
                {
                    data = Array.Empty<byte>();
                }
            }
            // Nur erkannte Bildformate bis zur Höchstgröße übernehmen; alles andere wird als leer gemerkt
            if (data.Length > MaxImageBytes || MailImages.Detect(data) == null || !type.StartsWith("image/", StringComparison.Ordinal))
            {
                data = Array.Empty<byte>();
            }
            // A simple size bound: once the cache passes MaxRemoteUsers entries, it is emptied
            // whole before the new entry is added.
            if (Images.Count > MaxRemoteUsers)
            {
                Images.Clear();
            }
            // Failures are stored as empty data, so repeat requests get NotFound for thirty
            // minutes without contacting the peer.
            Images[key] = hit = (DateTime.UtcNow, data, type);
        }
        if (hit.Data.Length == 0)
        {
            return NotFound();
        }
        // The browser cache lifetime of 1800 seconds matches the thirty-minute server cache.
        Response.Headers.CacheControl = "private, max-age=1800";
        return File(hit.Data, hit.Type);
    }

    /// <summary>Profilbild über den öffentlichen Endpoint des anderen Servers — ohne dessen Zugangsdaten.</summary>
    private async Task<(byte[] Data, string Type)> PublicImage(MultiData d, MultiInstance inst, Guid user, CancellationToken token)
    {
        try
        {
            // Asks the other server's image endpoint for a JPEG scaled to a height of 192 pixels,
            // with an empty request body.
            using var response = await MultiClient.OpenStreamAsync(paths, d, inst, HttpMethod.Get,
                "/UserImage?userId=" + user.ToString("N") + "&maxHeight=192&format=Jpg", string.Empty, token)
                .ConfigureAwait(false);
            // A declared length over the limit is refused early; a response without a length is
            // checked while reading.
            if (response is not { IsSuccessStatusCode: true } || response.Content.Headers.ContentLength > MaxImageBytes)
            {
                return (Array.Empty<byte>(), string.Empty);
            }
            await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var buffer = new System.IO.MemoryStream();
            // Reads in 16 KiB chunks and stops as soon as the total passes the limit, so an
            // oversized stream is not read to its end.
            byte[] chunk = new byte[16384];
            int n;
            while ((n = await stream.ReadAsync(chunk, token).ConfigureAwait(false)) > 0)
            {
                buffer.Write(chunk, 0, n);
                if (buffer.Length > MaxImageBytes)
                {
                    return (Array.Empty<byte>(), string.Empty);
                }
            }
            byte[] data = buffer.ToArray();
            string? ext = MailImages.Detect(data);
            // The MIME type comes from the detected content, not from the response headers.
            return ext == null ? (Array.Empty<byte>(), string.Empty) : (data, MediaBrowser.Model.Net.MimeTypes.GetMimeType("x." + ext));
        }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or System.IO.IOException or OperationCanceledException)
        {
            return (Array.Empty<byte>(), string.Empty);
        }
    }

    /// <summary>Aktion am eigenen Konto — nur wenn der Peer das erlaubt hat.</summary>
    [HttpPost("Peer/UserAction")]
    [AllowAnonymous]
    public async Task<ActionResult<object>> PeerAction([FromBody] MultiUserActionInput input)
    {
        var d = MultiStore.Read(paths);
        var inst = d.Instances.Find(i => i.Id == Peer());
        string action = input.Action ?? string.Empty;
        // An unknown action, an unknown caller and a missing permission all get the same 403.
        if (action is not ("lock" or "unlock") || inst == null || !MultiUserRules.May(inst, action))
        {
            return StatusCode(StatusCodes.Status403Forbidden);
        }

        // Passing the peer's id as sender makes a lock record its ownership and makes an unlock
        // subject to the ownership check.
        string? error = await ApplyLocal(d, input.UserId ?? string.Empty, action, inst.Id).ConfigureAwait(false);
        MultiAudit.Add("user." + action, inst.Domain, "Peer/UserAction",
            error == null ? "ok" : "blockiert", input.UserId ?? string.Empty);
        // A refusal from ApplyLocal is audited as blocked and returned as a bare 403, without its
        // text.
        if (error != null)
        {
            return StatusCode(StatusCodes.Status403Forbidden);
        }
        return new { ok = true };
    }
}
