/*
 * Exposes the shared directory of central users, roles and groups over HTTP, both for
 * administrators and for other instances. Every administrative edit goes through Change, which
 * refuses in backbone mode or when this instance is not the authority, runs the edit inside
 * MultiStore.Update, raises DirectoryVersion on success, writes an audit entry and starts a
 * background push. Input is cleaned by helpers such as Known, CleanGrants and CleanWords, which
 * drop anything not present in the current data. The Peer endpoints are anonymous at the routing
 * level and rely on the peer id found in HttpContext.Items, compared with AuthorityId or with the
 * authority flag.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using Microsoft.AspNetCore.Authorization;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Die zentrale Benutzerverwaltung: das gemeinsame Verzeichnis, seine Pflege und der Abgleich zwischen den Instanzen.</summary>
[ApiController]
[Route("BetterJellyfin/Multi")]
public class MultiDirectoryController : ControllerBase
{
    /// <summary>
    /// Used to read and update the stored directory and mail and security settings on each request;
    /// no directory state is cached in the controller.
    /// </summary>
    private readonly IApplicationPaths _paths;
    private readonly ILibraryManager _library;
    /// <summary>
    /// Distributes the directory: PushInBackground after each edit, PushAllAsync on request, and
    /// ApplyAsync when a version arrives from the authority.
    /// </summary>
    private readonly MultiDirectoryService _directory;
    public MultiDirectoryController(IApplicationPaths paths, ILibraryManager library,
        MultiDirectoryService directory)
    {
        _paths = paths;
        _library = library;
        _directory = directory;
    }

    /// <summary>
    /// Failures come back as a normal response body with success set to false instead of an HTTP
    /// error status, so callers must check the flag.
    /// </summary>
    private static ActionResult<object> Fail(string error) => new { success = false, error };
    private static ActionResult<object> Done() => new { success = true };

    /// <summary>
    /// Writes an audit entry with outcome "ok" for the current request, using the source label
    /// derived from the request and the stored data, or "?" when none is found.
    /// </summary>
    private void Log(string type, string reason) => MultiAudit.Add(type,
        MultiService.SourceLabel(HttpContext, MultiStore.Read(_paths)) ?? "?",
        Request.Path.Value ?? string.Empty, "ok", reason);

    /// <summary>
    /// Keeps only ids of instances that are currently considered, plus this instance's own id; any
    /// other requested id is dropped silently.
    /// </summary>
    private static List<string> CleanInstances(MultiData d, IEnumerable<string>? input)
        => Known(input, MultiAccess.ConsideredInstances(d).Select(i => i.Id).Append(d.InstanceId));

    /// <summary>
    /// Removes control characters and trims each entry, keeps entries of 1 to 80 characters,
    /// removes case-insensitive duplicates and keeps at most the first 50. For example, [" Kids ",
    /// "kids", ""] becomes ["Kids"].
    /// </summary>
    private static List<string> CleanWords(IEnumerable<string>? input) => (input ?? Array.Empty<string>())
        .Select(w => new string((w ?? string.Empty).Where(c => !char.IsControl(c)).ToArray()).Trim())
        .Where(w => w.Length is > 0 and <= 80).Distinct(StringComparer.OrdinalIgnoreCase).Take(50).ToList();

    /// <summary>
    /// Returns an error text or null. The address is required and must pass
    /// SmtpSender.ValidAddress, and no other user may hold it, ignoring case; self excludes the
    /// edited user so they can keep their own address.
    /// </summary>
    private static string? CheckEmail(MultiData d, string email, string? self)
    {
        if (email.Length == 0)
        {
            return "Zentrale Benutzer brauchen eine E-Mail-Adresse, z. B. für Passwort-Links und Sicherheitshinweise.";
        }
        if (!SmtpSender.ValidAddress(email))
        {
            return "Die E-Mail-Adresse ist ungültig.";
        }
        return d.Users.Exists(u => u.Id != self && string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase))
            ? "Diese E-Mail-Adresse gehört schon einem anderen zentralen Benutzer."
            : null;
    }

    /// <summary>
    /// Grants for unknown instances are dropped. When one instance appears more than once, only the
    /// last entry counts. A denying grant clears every library and permission list. AllLibraries
    /// clears the explicit library list, and library ids that do not parse as GUIDs are discarded.
    /// </summary>
    private static List<MultiGrant> CleanGrants(MultiData d, IEnumerable<MultiGrantInput>? input)
    {
        var known = MultiAccess.ConsideredInstances(d).Select(i => i.Id).Append(d.InstanceId).ToHashSet(StringComparer.Ordinal);
        return (input ?? Array.Empty<MultiGrantInput>())
            .Where(g => g.InstanceId is not null && known.Contains(g.InstanceId))
            .GroupBy(g => g.InstanceId!, StringComparer.Ordinal).Select(g => g.Last())
            .Select(g => new MultiGrant
            {
                InstanceId = g.InstanceId,
                Deny = g.Deny,
                AllLibraries = !g.Deny && g.AllLibraries,
                Libraries = g.Deny || g.AllLibraries
                    ? new List<string>()
                    : (g.Libraries ?? new List<string>()).Where(l => Guid.TryParse(l, out _)).Distinct().ToList(),
                Denied = g.Deny ? new List<string>() : Known(g.Denied, MultiAccess.AllPermissions),
                DeniedLibraries = g.Deny
                    ? new List<string>()
                    : (g.DeniedLibraries ?? new List<string>()).Where(l => Guid.TryParse(l, out _)).Distinct().ToList(),
            })
            .ToList();
    }

    /// <summary>
    /// Wraps every administrative edit. The mode and authority checks and the edit itself run
    /// inside the same MultiStore.Update call, against the data being updated. The edit returns
    /// null for success or an error text. Logging and the background push happen only after
    /// success.
    /// </summary>
    private ActionResult<object> Change(Func<MultiData, string?> change, string type, string reason)
    {
        var error = MultiStore.Update(_paths, d =>
        {
            if (d.Mode == "backbone")
            {
                return "Im Backbone-Modus gibt es keine zentralen Benutzer.";
            }
            if (!MultiAccess.IsAuthority(d))
            {
                return "Das Verzeichnis wird auf einer anderen Instanz geführt.";
            }
            var failure = change(d);
            if (failure is null)
            {
                d.DirectoryVersion++;   // erst ein erfolgreicher Eingriff erzeugt eine neue Fassung
            }
            return failure;
        });
        if (error is not null)
        {
            return Fail(error);
        }
        Log(type, reason);
        _directory.PushInBackground();
        return Done();
    }

    /// <summary>Das gemeinsame Verzeichnis: Benutzer, Rollen, Gruppen und der Zustand der eigenen Fassung.</summary>
    [HttpGet("Admin/Directory")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> Directory()
    {
        // Builds the admin view from one read of the stored data plus the local virtual folders,
        // so every value in the response comes from the same snapshot.
        var d = MultiStore.Read(_paths);
        var libraries = _library.GetVirtualFolders().Select(f => new { id = f.ItemId, name = f.Name }).ToList();
        bool isAuthority = MultiAccess.IsAuthority(d);
        bool isBackbone = d.Mode == "backbone";
        string authorityId = d.AuthorityId;
        string mode = d.Mode;
        bool smtpReady = MailStore.Read(_paths).Ready;
        bool optedOut = MultiAccess.OptedOut(d);
        // Lists the names of known instances that are not considered, for example because they do
        // not take part, so the UI can show them apart from the instances that can receive grants.
        var peerNames = d.Instances.Where(i => !MultiAccess.Considered(d, i)).Select(i => i.Name).ToList();
        long version = d.DirectoryVersion;
        DateTime? lastPush = d.LastDirectoryAt;
        var permissions = MultiAccess.AllPermissions;
        return new
        {
            isAuthority, isBackbone, authorityId, mode, smtpReady, optedOut, peerNames,
            version, lastPush, permissions,
            instances = new[] { new
            {
                // This instance always comes first, with its live library list and no push state,
                // followed by each considered peer with the libraries and push result recorded for
                // it.
                id = d.InstanceId,
                name = d.DisplayName.Length > 0 ? d.DisplayName + " (diese Instanz)" : "Diese Instanz",
                libraries = libraries.Select(l => new { id = l.id, name = l.name }).ToList(),
                lastPush = (DateTime?)null, error = string.Empty,
            } }.Concat(MultiAccess.ConsideredInstances(d).Select(i => new
            {
                id = i.Id, name = i.Name,
                libraries = i.Libraries.Select(l => new { id = l.Id, name = l.Name }).ToList(),
                lastPush = i.LastDirectoryPush, error = i.DirectoryError,
            })),
            roles = d.Roles.Select(r => new { id = r.Id, name = r.Name, builtin = r.Builtin, permissions = r.Permissions,
                instances = r.Instances }),
            groups = d.Groups.Select(g => new { id = g.Id, name = g.Name, roleIds = g.RoleIds, grants = g.Grants,
                instances = g.Instances,
                deniedPermissions = g.DeniedPermissions, hiddenLibraryNames = g.HiddenLibraryNames,
                blockedTags = g.BlockedTags, maxParentalRating = g.MaxParentalRating }),
            users = d.Users.Select(u => new
            {
                id = u.Id, name = u.Name, email = u.Email, disabled = u.Disabled,
                roleIds = u.RoleIds, groupIds = u.GroupIds, grants = u.Grants,
                deniedPermissions = u.DeniedPermissions, locks = u.Locks,
                access = MultiAccess.ConsideredInstances(d).Select(i => i.Id).Prepend(d.InstanceId)
                    .Select(id =>
                        { var a = MultiAccess.For(MultiAccess.Resolve(d, u), id);
                          // A user counts as allowed on an instance only if the resolved grants
                          // allow it, the user is not disabled and no lock applies there. The
                          // locked flag is reported separately so the UI can tell a lock apart
                          // from a missing grant.
                          return new { instanceId = id, allowed = a.Allowed && !u.Disabled
                                       && !MultiAccess.LockedOn(d, u, id), locked = MultiAccess.LockedOn(d, u, id),
                                       permissions = a.Permissions.Order(StringComparer.Ordinal).ToList() }; })
                    .ToList(),
            }),
            conflicts = d.Shadows.Where(s => s.Conflict).Select(s => s.Name),
        };
    }

    /// <summary>
    /// Requires a name accepted by SignupRules.ValidName that no other user holds, ignoring case;
    /// self excludes the edited user from the clash check.
    /// </summary>
    private string? CheckName(MultiData d, string name, string? self)
    {
        if (!SignupRules.ValidName(name))
        {
            return "Der Benutzername ist ungültig.";
        }
        return d.Users.Exists(u => u.Id != self && string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase))
            ? "Dieser Name ist schon vergeben."
            : null;
    }

    /// <summary>
    /// The fixed 8 to 256 character range is checked first, then the configured password rules from
    /// the security settings. A 7-character password fails here before those rules are consulted.
    /// </summary>
    private string? CheckPassword(string password)
    {
        if (password.Length is < 8 or > 256)
        {
            return "Das Passwort muss zwischen 8 und 256 Zeichen lang sein.";
        }
        return PasswordRules.Check(SecurityStore.Read(_paths), password);
    }

    /// <summary>
    /// Returns the entries of wanted that also occur in available, compared ordinally, in their
    /// original order and without duplicates; null input yields an empty list. For example, wanted
    /// ["b","x","b"] with available ["a","b"] gives ["b"].
    /// </summary>
    private static List<string> Known(IEnumerable<string>? wanted, IEnumerable<string> available)
    {
        var set = available.ToHashSet(StringComparer.Ordinal);
        return (wanted ?? Array.Empty<string>()).Where(set.Contains).Distinct().ToList();
    }

    [HttpPost("Admin/Users")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> CreateUser([FromBody] MultiCentralUserInput input)
    {
        // Name and email are trimmed here. The password is checked and hashed before Change, so
        // hashing runs outside the store update and a weak password fails before any directory
        // check.
        var name = (input.Name ?? string.Empty).Trim();
        var password = input.Password ?? string.Empty;
        var passwordError = CheckPassword(password);
        if (passwordError is not null)
        {
            return Fail(passwordError);
        }
        var hash = MultiPassword.Hash(password);
        var email = (input.Email ?? string.Empty).Trim();
        return Change(d =>
        {
            // Name and email uniqueness are checked inside the update, against the data that will
            // actually be changed.
            var nameError = CheckName(d, name, null);
            if (nameError is not null)
            {
                return nameError;
            }
            var emailError = CheckEmail(d, email, null);
            if (emailError is not null)
            {
                return emailError;
            }
            // Role, group and permission references are reduced to ids that exist now, so unknown
            // ids in the request never reach the stored user.
            d.Users.Add(new MultiCentralUser
            {
                Name = name, PasswordHash = hash, Email = email, Disabled = input.Disabled,
                RoleIds = Known(input.RoleIds, d.Roles.Select(r => r.Id)),
                GroupIds = Known(input.GroupIds, d.Groups.Select(g => g.Id)),
                Grants = CleanGrants(d, input.Grants),
                DeniedPermissions = Known(input.DeniedPermissions, MultiAccess.AllPermissions),
            });
            return null;
        }, "user.created", name);
    }

    [HttpPost("Admin/Users/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> EditUser(
        [FromRoute] string id, [FromBody] MultiCentralUserInput input)
    {
        var name = (input.Name ?? string.Empty).Trim();
        // Das Passwort ist optional: nur wer es angibt, setzt es neu.
        string? hash = null;
        // A null or empty password leaves the stored hash untouched; any other value must pass the
        // same checks as for a new user.
        if (!string.IsNullOrEmpty(input.Password))
        {
            var passwordError = CheckPassword(input.Password);
            if (passwordError is not null)
            {
                return Fail(passwordError);
            }
            hash = MultiPassword.Hash(input.Password);
        }
        var email = (input.Email ?? string.Empty).Trim();
        return Change(d =>
        {
            // The user may have been deleted since the form was loaded; in that case the edit
            // fails and no version is created.
            var user = d.Users.Find(u => u.Id == id);
            if (user is null)
            {
                return "Diesen Benutzer gibt es nicht mehr.";
            }
            var nameError = CheckName(d, name, id);
            if (nameError is not null)
            {
                return nameError;
            }
            var emailError = CheckEmail(d, email, id);
            if (emailError is not null)
            {
                return emailError;
            }
            // Every field except the password is replaced with the request values, so a client
            // must send the full set of roles, groups, grants and denials, or the missing ones are
            // cleared.
            user.Name = name;
            user.Email = email;
            user.Disabled = input.Disabled;
            user.RoleIds = Known(input.RoleIds, d.Roles.Select(r => r.Id));
            user.GroupIds = Known(input.GroupIds, d.Groups.Select(g => g.Id));
            user.Grants = CleanGrants(d, input.Grants);
            user.DeniedPermissions = Known(input.DeniedPermissions, MultiAccess.AllPermissions);
            if (hash is not null)
            {
                user.PasswordHash = hash;
            }
            return null;
        }, "permission.changed", name);
    }

    /// <summary>Sperrt einen zentralen Benutzer - überall, für eine Gruppe oder auf einer bestimmten Instanz.</summary>
    [HttpPost("Admin/Users/{id}/Lock")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> Lock([FromRoute] string id, [FromBody] MultiLockInput input)
    {
        // The name of the signed-in administrator is recorded on the lock, or an empty string when
        // the identity has no name.
        var scope = input.Scope ?? string.Empty;
        var reason = (input.Reason ?? string.Empty).Trim();
        var by = User.Identity?.Name ?? string.Empty;
        return Change(d =>
        {
            var user = d.Users.Find(u => u.Id == id);
            if (user is null)
            {
                return "Diesen Benutzer gibt es nicht mehr.";
            }
            // Only the three known scopes are accepted, and the reason may be at most 200
            // characters after trimming.
            if (scope is not ("global" or "group" or "instance")
                || reason.Length > 200)
            {
                return "Die Sperre ist ungültig.";
            }
            // Only instance locks carry a target. Global and group locks always store an empty
            // target, so each user can have at most one of each.
            var target = scope == "instance" ? input.Target ?? string.Empty : string.Empty;
            // The own instance id is accepted, as is any entry in Instances, including instances
            // that are not considered.
            if (scope == "instance" && target != d.InstanceId
                && !d.Instances.Exists(i => i.Id == target))
            {
                return "Diese Instanz gibt es nicht.";
            }
            // A lock is a duplicate when both scope and target match; the reason does not count.
            if (user.Locks.Exists(l => l.Scope == scope && l.Target == target))
            {
                return "Diese Sperre besteht schon.";
            }
            user.Locks.Add(new MultiLock { Scope = scope, Target = target, Reason = reason, By = by,
                At = DateTime.UtcNow });
            return null;
        }, "user.locked", id + " " + scope);
    }

    [HttpPost("Admin/Users/{id}/Unlock/{lockId}")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> Unlock([FromRoute] string id, [FromRoute] string lockId)
        => Change(d =>
        {
            // When the user is missing, the null-conditional call yields null, and comparing null
            // with 0 is false, so a missing user gives the same error as a missing lock.
            var user = d.Users.Find(u => u.Id == id);
            return user?.Locks.RemoveAll(l => l.Id == lockId) > 0 ? null : "Diese Sperre gibt es nicht mehr.";
        }, "user.unlocked", id);

    /// <summary>
    /// Locks and grants are stored on the user, so removing the user removes them too.
    /// </summary>
    [HttpDelete("Admin/Users/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> DeleteUser([FromRoute] string id)
        => Change(d => d.Users.RemoveAll(u => u.Id == id) > 0 ? null : "Diesen Benutzer gibt es nicht mehr.",
            "user.removed", id);

    [HttpPost("Admin/Roles")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> CreateRole([FromBody] MultiRoleInput input)
    {
        var name = (input.Name ?? string.Empty).Trim();
        return Change(d =>
        {
            // Role names must be 1 to 60 characters and unique, ignoring case.
            if (name.Length is 0 or > 60 || d.Roles.Exists(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                return "Der Name fehlt, ist zu lang oder schon vergeben.";
            }
            d.Roles.Add(new MultiRole
            {
                Name = name,
                Permissions = Known(input.Permissions, MultiAccess.AllPermissions),
                Instances = CleanInstances(d, input.Instances),
            });
            return null;
        }, "role.created", name);
    }

    [HttpPost("Admin/Roles/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> EditRole([FromRoute] string id, [FromBody] MultiRoleInput input)
    {
        var name = (input.Name ?? string.Empty).Trim();
        return Change(d =>
        {
            var role = d.Roles.Find(r => r.Id == id);
            if (role is null)
            {
                return "Diese Rolle gibt es nicht mehr.";
            }
            // Instance assignment is applied before the builtin check, so builtin roles can be
            // limited to instances but keep their name and permissions. Their name is not
            // validated at all.
            role.Instances = CleanInstances(d, input.Instances);
            if (role.Builtin)
            {
                return null;
            }
            if (name.Length is 0 or > 60)
            {
                return "Der Name fehlt oder ist zu lang.";
            }
            role.Name = name;
            role.Permissions = Known(input.Permissions, MultiAccess.AllPermissions);
            return null;
        }, "permission.changed", name);
    }

    [HttpDelete("Admin/Roles/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> DeleteRole([FromRoute] string id)
        => Change(d =>
        {
            var role = d.Roles.Find(r => r.Id == id);
            // Builtin roles cannot be deleted and give the same message as a missing role.
            if (role is null || role.Builtin)
            {
                return "Diese Rolle lässt sich nicht löschen.";
            }
            d.Roles.Remove(role);
            // References to the deleted role are removed from users and groups, so no dangling
            // role id stays in the directory.
            d.Users.ForEach(u => u.RoleIds.Remove(id));
            d.Groups.ForEach(g => g.RoleIds.Remove(id));
            return null;
        }, "role.removed", id);

    [HttpPost("Admin/Groups")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> CreateGroup([FromBody] MultiGroupInput input)
    {
        var name = (input.Name ?? string.Empty).Trim();
        return Change(d =>
        {
            // Group names follow the same rule as role names: 1 to 60 characters and unique,
            // ignoring case.
            if (name.Length is 0 or > 60 || d.Groups.Exists(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                return "Der Name fehlt, ist zu lang oder schon vergeben.";
            }
            // ApplyGroup runs before the group is added, so the new group's own id cannot be one
            // of its own references.
            var group = new MultiGroup { Name = name };
            ApplyGroup(d, group, input);
            d.Groups.Add(group);
            return null;
        }, "group.created", name);
    }

    [HttpPost("Admin/Groups/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> EditGroup([FromRoute] string id, [FromBody] MultiGroupInput input)
    {
        var name = (input.Name ?? string.Empty).Trim();
        return Change(d =>
        {
            var group = d.Groups.Find(g => g.Id == id);
            if (group is null)
            {
                return "Diese Gruppe gibt es nicht mehr.";
            }
            // Unlike when creating a group, an edit does not check the new name against other
            // groups, so a rename can give two groups the same name.
            if (name.Length is 0 or > 60)
            {
                return "Der Name fehlt oder ist zu lang.";
            }
            group.Name = name;
            ApplyGroup(d, group, input);
            return null;
        }, "permission.changed", name);
    }

    /// <summary>
    /// Shared by group create and edit. Each list is cleaned against the current roles, instances
    /// and permissions, and the text lists go through CleanWords.
    /// </summary>
    private static void ApplyGroup(MultiData d, MultiGroup group, MultiGroupInput input)
    {
        group.RoleIds = Known(input.RoleIds, d.Roles.Select(r => r.Id));
        group.Grants = CleanGrants(d, input.Grants);
        group.Instances = CleanInstances(d, input.Instances);
        group.DeniedPermissions = Known(input.DeniedPermissions, MultiAccess.AllPermissions);
        group.HiddenLibraryNames = CleanWords(input.HiddenLibraryNames);
        group.BlockedTags = CleanWords(input.BlockedTags);
        // A null rating means no limit. Other values are forced into 0 to 100000, so -5 becomes 0
        // and 250000 becomes 100000.
        group.MaxParentalRating = input.MaxParentalRating is null ? null : Math.Clamp(input.MaxParentalRating.Value, 0, 100_000);
    }

    [HttpDelete("Admin/Groups/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> DeleteGroup([FromRoute] string id)
        => Change(d =>
        {
            // Deleting a group also removes its id from every user. Roles do not refer to groups,
            // so nothing else needs changing.
            if (d.Groups.RemoveAll(g => g.Id == id) == 0)
            {
                return "Diese Gruppe gibt es nicht mehr.";
            }
            d.Users.ForEach(u => u.GroupIds.Remove(id));
            return null;
        }, "group.removed", id);

    /// <summary>Die eigene Fassung erneut an alle Instanzen verteilen.</summary>
    [HttpPost("Admin/Directory/Push")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Push(CancellationToken token)
    {
        // Unlike the edit endpoints, this push does not change the version. It awaits the full
        // distribution, so the response comes only after PushAllAsync finishes.
        if (!MultiAccess.IsAuthority(MultiStore.Read(_paths)))
        {
            return Fail("Das Verzeichnis wird auf einer anderen Instanz geführt.");
        }
        await _directory.PushAllAsync(token).ConfigureAwait(false);
        return Done();
    }

    /// <summary>
    /// Returns the peer id stored in the request items under this key, or null when the key is
    /// missing or holds something other than a string.
    /// </summary>
    private string? Peer() => HttpContext.Items["bj.multi.peer"] as string;

    private ActionResult Forbidden() => StatusCode(StatusCodes.Status403Forbidden);

    /// <summary>Eine neue Fassung des Verzeichnisses, von der zentralen Instanz.</summary>
    [HttpPost("Peer/Directory")]
    [AllowAnonymous]
    public async Task<ActionResult<object>> ReceiveDirectory([FromBody] MultiDirectoryPush input)
    {
        // Three cases are refused: there is no peer, this instance is the authority itself, or the
        // sender is not the recorded authority. The refusal is audited either way.
        var d = MultiStore.Read(_paths);
        var peer = Peer();
        if (peer is null || MultiAccess.IsAuthority(d) || peer != d.AuthorityId)
        {
            MultiAudit.Add("directory.refused", Peer() ?? "?", "Peer/Directory", "blockiert", "Nicht die eingetragene Quelle");
            return Forbidden();
        }
        // An opted-out instance refuses every directory push, even from the correct authority.
        if (MultiAccess.OptedOut(d))
        {
            MultiAudit.Add("directory.refused", peer, "Peer/Directory", "blockiert",
                "Diese Instanz nimmt an der zentralen Benutzerverwaltung nicht teil");
            return Forbidden();
        }
        var accepted = MultiStore.Update(_paths, data =>
        {
            // An equal version is accepted again. For example, with SeenDirectoryVersion 5, a push
            // of version 5 passes while version 4 is refused with 409 Conflict.
            if (input.Version < data.SeenDirectoryVersion)
            {
                return false;   // eine ältere Fassung darf nie zurücksetzen
            }
            data.SeenDirectoryVersion = input.Version;
            data.LastDirectoryAt = DateTime.UtcNow;
            return true;
        });
        if (!accepted)
        {
            MultiAudit.Add("directory.refused", peer, "Peer/Directory", "blockiert", "Veraltete Fassung");
            return Conflict();
        }
        // The users are applied only after the version has been recorded as seen.
        await _directory.ApplyAsync(input.Users).ConfigureAwait(false);
        return Done();
    }

    /// <summary>Die zentrale Instanz prüft für eine andere Instanz das Passwort eines zentralen Benutzers.</summary>
    [HttpPost("Peer/Verify")]
    [AllowAnonymous]
    public ActionResult<object> Verify([FromBody] MultiVerifyInput input)
    {
        var d = MultiStore.Read(_paths);
        var peer = Peer();
        // Only the authority answers verification requests, and both the central id and the
        // password must be present.
        if (peer is null || !MultiAccess.IsAuthority(d) || input.CentralId is null || input.Password is null)
        {
            return Forbidden();
        }
        // The check uses the process-wide limiter and the current UTC time. A wrong password still
        // returns success false in a normal response, not a 403.
        var accepted = MultiAccess.CheckLogin(d, peer, input.CentralId, input.Password, MultiLimiter.Shared, DateTime.UtcNow);
        // Every attempt is audited, with the central id as the reason and "ok" or "abgelehnt" as
        // the outcome.
        MultiAudit.Add("auth.central", peer, "Peer/Verify", accepted ? "ok" : "abgelehnt", input.CentralId);
        return new { success = accepted };
    }

    /// <summary>Die eigenen Bibliotheken für die zentrale Instanz, damit sie Zugriffe in der Oberfläche
    /// benennen kann.</summary>
    [HttpGet("Peer/Libraries")]
    [AllowAnonymous]
    public ActionResult<object> Libraries()
    {
        // Only the recorded authority may list this instance's libraries. The ids and names match
        // those shown for this instance in the admin directory view.
        var d = MultiStore.Read(_paths);
        var peer = Peer();
        if (peer is null || peer != d.AuthorityId)
        {
            return Forbidden();
        }
        return _library.GetVirtualFolders().Select(f => new { id = f.ItemId, name = f.Name }).ToList();
    }
}
