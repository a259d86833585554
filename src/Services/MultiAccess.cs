/*
 * Central permission model for a multi-instance setup. It defines the permission strings and
 * built-in roles, and upgrades stored data to the current rights version. Resolve merges a central
 * user's roles, groups and grants into per-instance access, after ConsideredInstances and the mode
 * helpers decide which instances count. EntriesFor turns that resolved access into directory
 * entries for one instance. RuleFor and PlayTarget map HTTP requests to the right they need.
 * CheckLogin checks a peer's password through a rate limiter and then re-resolves access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

public static partial class MultiAccess
{
    public const string AdminFull = "admin.full";
    public const string AdminUsers = "admin.users";
    public const string Wishlist = "wishlist";
    public const string Downloads = "downloads";
    public const string MediaDownload = "media.download";
    public const string Login = "login";
    public const string Profile = "profile.edit";
    public const string MediaView = "media.view";
    public const string PlayMovies = "play.movies";
    public const string PlaySeries = "play.series";
    public const string Browse = "browse";
    public const string Favorites = "favorites";
    public const string ProgressSync = "progress.sync";
    public const string MediaRequest = "media.request";
    public const string DownloadTargets = "download.targets";
    public const string Notifications = "notifications";

    /// <summary>
    /// Complete permission list, and the grant set of the superadministrator role.
    /// </summary>
    public static readonly string[] AllPermissions =
    [
        AdminFull, AdminUsers, Login, Profile, MediaView, Browse, PlayMovies, PlaySeries, Favorites, ProgressSync,
        Notifications, Wishlist, MediaRequest, Downloads, DownloadTargets, MediaDownload
    ];

    /// <summary>
    /// Base set that every built-in role includes; Migrate also gives every user the basic role.
    /// </summary>
    private static readonly string[] Basics =
    [
        Login, Profile, MediaView, Browse, PlayMovies, PlaySeries, Favorites, ProgressSync, Notifications
    ];

    /// <summary>
    /// Written into MultiData.RightsVersion by Migrate.
    /// </summary>
    public const int RightsVersion = 2;

    public static readonly string SuperId = "superadmin";
    public static readonly string BasicId = "basic";

    /// <summary>
    /// Builds fresh role objects and lists on each call, so callers may change the result without
    /// touching shared state.
    /// </summary>
    public static List<MultiRole> BuiltinRoles() =>
    [
        new() { Id = SuperId, Name = "Superadministrator", Builtin = true, Permissions = AllPermissions.ToList() },
        new() { Id = "administrator", Name = "Administrator", Builtin = true,
            Permissions = [.. Basics, AdminUsers, Wishlist, MediaRequest, Downloads, DownloadTargets, MediaDownload] },
        new() { Id = "moderator", Name = "Moderator", Builtin = true,
            Permissions = [.. Basics, Wishlist, MediaRequest, Downloads, DownloadTargets] },
        new() { Id = "user", Name = "Benutzer", Builtin = true, Permissions = [.. Basics, Wishlist] },
        new() { Id = BasicId, Name = "Basisrechte", Builtin = true, Permissions = Basics.ToList() }
    ];

    /// <summary>
    /// Upgrades stored data in place and is safe to run twice. Custom roles holding Wishlist gain
    /// MediaRequest, and those holding Downloads gain DownloadTargets. Built-in roles are skipped.
    /// </summary>
    public static void Migrate(MultiData d)
    {
        foreach (var r in d.Roles.Where(r => !r.Builtin))
        {
            if (r.Permissions.Contains(Wishlist) && !r.Permissions.Contains(MediaRequest))
            {
                r.Permissions.Add(MediaRequest);
            }

            if (r.Permissions.Contains(Downloads) && !r.Permissions.Contains(DownloadTargets))
            {
                r.Permissions.Add(DownloadTargets);
            }
        }

        // Materialized with ToList before ForEach, so the filter is finished before any RoleIds
        // list is changed.
        d.Users.Where(u => !u.RoleIds.Contains(BasicId)).ToList()
            .ForEach(u => u.RoleIds.Add(BasicId));
        d.RightsVersion = RightsVersion;
    }

    /// <summary>
    /// The local instance uses its own Mode; other instances use their recorded RemoteMode. An
    /// unknown id gives null, which is not a shared mode, so it returns false.
    /// </summary>
    private static bool InSharedGroup(MultiData d, string instanceId)
    {
        var mode = instanceId == d.InstanceId
            ? d.Mode
            : d.Instances.Find(i => i.Id == instanceId)?.RemoteMode;
        return mode is "shared" or "mastershare";
    }

    /// <summary>
    /// A global lock applies everywhere. A group lock applies only on instances in a shared group.
    /// An instance lock applies only when its Target equals instanceId.
    /// </summary>
    public static bool LockedOn(MultiData d, MultiCentralUser user, string instanceId) =>
        user.Locks.Exists(l => l.Scope == "global" || (l.Scope == "group" && InSharedGroup(d, instanceId))
            || (l.Scope == "instance" && l.Target == instanceId));

    /// <summary>
    /// In shared mode this instance is the authority only while no AuthorityId is set; opting out
    /// of the directory always removes authority.
    /// </summary>
    public static bool IsAuthority(MultiData d) =>
        !OptedOut(d) && (d.Mode is "master" or "mastershare"
            || (d.Mode == "shared" && d.AuthorityId.Length == 0));

    public static bool OptedOut(MultiData d) => d.Mode == "shared" && d.DirectoryOptOut;

    /// <summary>
    /// An instance is dropped if it is listed in DirectoryExclude, or if DirectoryExcludeShared is
    /// set and its remote mode is shared or mastershare.
    /// </summary>
    public static bool Considered(MultiData d, MultiInstance inst) =>
        !d.DirectoryExclude.Contains(inst.Id)
        && !(d.DirectoryExcludeShared && inst.RemoteMode is "shared" or "mastershare");

    /// <summary>
    /// The local id and ids with no matching instance record always count as considered; only known
    /// remote instances go through the exclusion rules.
    /// </summary>
    public static bool Considered(MultiData d, string instanceId) =>
        instanceId == d.InstanceId || d.Instances.Find(i => i.Id == instanceId) is not { } inst
        || Considered(d, inst);

    public static IEnumerable<MultiInstance> ConsideredInstances(MultiData d) => d.Instances.Where(i => Considered(d, i));

    /// <summary>
    /// A mastershare instance manages only slaves; in other modes every considered instance is
    /// managed.
    /// </summary>
    public static bool Manages(MultiData d, MultiInstance inst) =>
        (d.Mode != "mastershare" || inst.RemoteMode == "slave") && Considered(d, inst);

    /// <summary>
    /// From the authority's side a slave is "manages" and anything else "equal"; from a
    /// non-authority only the instance named AuthorityId is "managedBy".
    /// </summary>
    public static string Relation(MultiData d, MultiInstance inst) =>
        IsAuthority(d) ? (inst.RemoteMode == "slave" ? "manages" : "equal")
            : inst.Id == d.AuthorityId ? "managedBy" : "equal";

    /// <summary>
    /// A null or empty instance list means the role, group or grant applies on every instance.
    /// </summary>
    public static bool ValidOn(IReadOnlyCollection<string>? instances, string instanceId) =>
        instances is null || instances.Count == 0 || instances.Contains(instanceId);

    public static MultiEffective Resolve(MultiData d, MultiCentralUser user)
    {
        // Group ids that match no group are dropped by OfType.
        var groups = user.GroupIds.Select(id => d.Groups.Find(g => g.Id == id)).OfType<MultiGroup>().ToList();
        // Group grants count only on instances the group itself is limited to. All grants are then
        // cut to considered instances.
        var grants = user.Grants.Concat(groups.SelectMany(g => g.Grants.Where(x => ValidOn(g.Instances, x.InstanceId))))
            .Where(g => Considered(d, g.InstanceId)).ToList();
        // Union of role permissions over the considered instances, the local one and every granted
        // instance. Only the user's DeniedPermissions are removed here; per-grant and group
        // denials apply only inside Access.
        var permissions = ConsideredInstances(d).Select(i => i.Id).Append(d.InstanceId)
            .Concat(grants.Select(g => g.InstanceId)).Distinct(StringComparer.Ordinal).ToList()
            .SelectMany(id => Permissions(id))
            .ToHashSet(StringComparer.Ordinal);
        // Any Deny grant for an instance removes that instance from the map at the end, whatever
        // other grants say.
        var localDenied = grants.Where(g => g.Deny).Select(g => g.InstanceId).ToHashSet(StringComparer.Ordinal);

        var map = new Dictionary<string, MultiInstanceAccess>(StringComparer.Ordinal);

        List<MultiGroup> Applying(string id) => groups.Where(g => ValidOn(g.Instances, id)).ToList();

        // Roles come from the user plus groups that apply on id, and count only if valid on id.
        // For example, a role limited to ["a"] adds nothing when id is "b".
        HashSet<string> Permissions(string id) =>
            user.RoleIds.Concat(Applying(id).SelectMany(g => g.RoleIds)).Select(rid => d.Roles.Find(r => r.Id == rid))
                .OfType<MultiRole>().Where(r => ValidOn(r.Instances, id)).SelectMany(r => r.Permissions)
                .Except(user.DeniedPermissions, StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);

        // Builds one instance's access. Libraries are the granted ones minus the denied libraries
        // of that instance's grants. Permissions also lose grant Denied and group
        // DeniedPermissions. Hidden names and tags compare case-insensitively.
        MultiInstanceAccess Access(string id, bool all, IEnumerable<string> libraries)
        {
            var local = grants.Where(g => g.InstanceId == id).ToList();
            var apply = Applying(id);
            var denied = local.SelectMany(g => g.DeniedLibraries).ToHashSet(StringComparer.Ordinal);
            var perms = Permissions(id).Except(local.SelectMany(g => g.Denied), StringComparer.Ordinal)
                .Except(apply.SelectMany(g => g.DeniedPermissions), StringComparer.Ordinal)
                .ToHashSet(StringComparer.Ordinal);
            // The strictest, meaning lowest, rating among applying groups wins; ratings 13 and 16
            // give 13, and no rating gives null.
            var ratings = apply.Where(g => g.MaxParentalRating.HasValue).Select(g => g.MaxParentalRating!.Value).ToList();
            return new(true, all, libraries.Except(denied, StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal), perms, denied)
            {
                DeniedLibraryNames = apply.SelectMany(g => g.HiddenLibraryNames).ToHashSet(StringComparer.OrdinalIgnoreCase),
                BlockedTags = apply.SelectMany(g => g.BlockedTags).ToHashSet(StringComparer.OrdinalIgnoreCase),
                MaxParentalRating = ratings.Count > 0 ? ratings.Min() : null
            };
        }

        // Non-deny grants for the same instance are merged: AllLibraries if any grant has it, and
        // libraries pooled from all of them.
        foreach (var g in grants.Where(g => !g.Deny).GroupBy(g => g.InstanceId, StringComparer.Ordinal))
        {
            map[g.Key] = Access(g.Key, g.Any(g => g.AllLibraries), g.SelectMany(g => g.Libraries));
        }

        // admin.full on an instance overrides grant-based access with all libraries, replacing any
        // entry set above.
        foreach (var id in ConsideredInstances(d).Select(i => i.Id).Append(d.InstanceId)
                    .Where(id => Permissions(id).Contains(AdminFull)))
        {
            map[id] = Access(id, true, []);
        }

        // Runs last, so a Deny grant beats both ordinary grants and admin.full.
        foreach (var id in localDenied)
        {
            map.Remove(id);
        }

        return new(permissions, map);
    }

    /// <summary>
    /// An instance missing from the map yields a not-allowed access with empty sets.
    /// </summary>
    public static MultiInstanceAccess For(MultiEffective effective, string instanceId) =>
        effective.Instances.TryGetValue(instanceId, out var a) ? a : new(false, false, new HashSet<string>(), new HashSet<string>(), new HashSet<string>());

    /// <summary>
    /// Resolves every enabled user in full, once per user, and lists those who may log in on
    /// instanceId and are not locked there.
    /// </summary>
    public static List<MultiDirectoryEntry> EntriesFor(MultiData d, string instanceId)
    {
        var list = new List<MultiDirectoryEntry>();
        foreach (var user in d.Users.Where(u => !u.Disabled))
        {
            var effective = Resolve(d, user);
            var a = For(effective, instanceId);
            if (!a.Allowed || !a.Permissions.Contains(Login) || LockedOn(d, user, instanceId))
            {
                continue;
            }

            // Without media.view the entry carries no libraries and AllLibraries false, but denied
            // libraries are still sent.
            var canView = a.Permissions.Contains(MediaView);
            // Lists are sorted so repeated builds produce the same order. BlockedOrigins names the
            // other instances where the user is not allowed or is locked.
            list.Add(new MultiDirectoryEntry
            {
                CentralId = user.Id,
                Name = user.Name,
                Permissions = a.Permissions.Order(StringComparer.Ordinal).ToList(),
                AllLibraries = canView && a.AllLibraries,
                Libraries = canView ? a.Libraries.Order(StringComparer.Ordinal).ToList() : [],
                DeniedLibraries = a.DeniedLibraries.Order(StringComparer.Ordinal).ToList(),
                Email = user.Email,
                DeniedLibraryNames = a.DeniedLibraryNames.Order(StringComparer.OrdinalIgnoreCase).ToList(),
                BlockedTags = a.BlockedTags.Order(StringComparer.OrdinalIgnoreCase).ToList(),
                MaxParentalRating = a.MaxParentalRating,
                BlockedOrigins = ConsideredInstances(d).Select(i => i.Id).Append(d.InstanceId).Order(StringComparer.Ordinal)
                    .Where(i => i != instanceId && (!For(effective, i).Allowed || LockedOn(d, user, i))).ToList()
            });
        }

        return list;
    }

    /// <summary>
    /// In backbone mode no directory entries are accepted.
    /// </summary>
    public static IEnumerable<MultiDirectoryEntry> Admissible(MultiData d, IEnumerable<MultiDirectoryEntry> entries) =>
        d.Mode == "backbone" ? [] : entries;

    /// <summary>
    /// Group 1 captures the feature segment, which FeatureFor maps to a permission.
    /// </summary>
    [GeneratedRegex("/BetterJellyfin/(Wishlist|Seerr|Arr|Sabnzbd)(/|$)", RegexOptions.IgnoreCase)]
    private static partial Regex FeaturePath();

    [GeneratedRegex("/BetterJellyfin/Seerr(/|$)", RegexOptions.IgnoreCase)]
    private static partial Regex SeerrPath();

    [GeneratedRegex("/(?:UserFavoriteItems/[^/]+|Users/[^/]+/FavoriteItems/[^/]+)$", RegexOptions.IgnoreCase)]
    private static partial Regex FavoritePath();

    /// <summary>
    /// The negative lookahead keeps Users endpoints such as AuthenticateByName, ForgotPassword, New
    /// and Public from counting as profile edits.
    /// </summary>
    [GeneratedRegex("/(?:UserImage(?:/|$)|Users/(?!AuthenticateByName|AuthenticateWithQuickConnect|ForgotPassword|New$|Public$)[^/]+(?:/(?:Password|EasyPassword|Configuration|Images(?:/.*)?))?$)", RegexOptions.IgnoreCase)]
    private static partial Regex ProfilePath();

    [GeneratedRegex("/Search/Hints$", RegexOptions.IgnoreCase)]
    private static partial Regex SearchPath();

    [GeneratedRegex("/(?:Users/[^/]+/)?Items$", RegexOptions.IgnoreCase)]
    private static partial Regex ItemsPath();

    /// <summary>
    /// Group 1 is an item id from PlaybackInfo, group 2 a video id, and group 3 is set for stream
    /// or master.
    /// </summary>
    [GeneratedRegex("/(?:Items/([0-9a-f-]{32,36})/PlaybackInfo|Videos/([0-9a-f-]{32,36})/(?:(stream|master)|main|live|hls))", RegexOptions.IgnoreCase)]
    private static partial Regex PlayPath();

    /// <summary>
    /// Wishlist and Seerr paths need wishlist; Arr and Sabnzbd need downloads, for example
    /// "/BetterJellyfin/Arr/queue" gives downloads. Other paths give null.
    /// </summary>
    public static string? FeatureFor(string path)
    {
        var m = FeaturePath().Match(path);
        return !m.Success ? null : m.Groups[1].Value.ToLowerInvariant() is Wishlist or "seerr" ? Wishlist : Downloads;
    }

    /// <summary>
    /// Returns the right a request needs, or null if no rule applies. Write requests to Seerr need
    /// media.request, while reads there need only wishlist. Favorite and profile paths are checked
    /// only for writes.
    /// </summary>
    public static string? RuleFor(string method, string path, bool search)
    {
        var read = method.Equals("GET", StringComparison.OrdinalIgnoreCase)
            || method.Equals("HEAD", StringComparison.OrdinalIgnoreCase);
        var feature = FeatureFor(path);
        if (feature is not null)
        {
            return !read && SeerrPath().IsMatch(path) ? MediaRequest : feature;
        }

        if (!read && FavoritePath().IsMatch(path))
        {
            return Favorites;
        }

        if (!read && ProfilePath().IsMatch(path))
        {
            return Profile;
        }

        // Search hints always need browse; an Items listing needs it only when the caller sets
        // search.
        return SearchPath().IsMatch(path) || (search && ItemsPath().IsMatch(path)) ? Browse : null;
    }

    /// <summary>
    /// Video is true for PlaybackInfo and for stream or master, and false for main, live or hls. A
    /// 32- to 36-character match that Guid.TryParse rejects gives null.
    /// </summary>
    public static (Guid Id, bool Video)? PlayTarget(string path)
    {
        var m = PlayPath().Match(path);
        return m.Success && Guid.TryParse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, out var id)
            ? (id, m.Groups[1].Success || m.Groups[3].Success) : null;
    }

    /// <summary>
    /// Only the favorites area maps to its own right; any other area needs progress.sync.
    /// </summary>
    public static string RightOfArea(string area) => area == Favorites ? Favorites : ProgressSync;

    /// <summary>
    /// Shadows are keyed by the local id in "N" format. A user with no shadow lacks nothing, so
    /// this returns false.
    /// </summary>
    public static bool Lacks(MultiData d, Guid localUser, string right)
    {
        var key = localUser.ToString("N");
        var shadow = d.Shadows.Find(s => s.LocalId == key);
        return shadow is not null && !shadow.Permissions.Contains(right, StringComparer.Ordinal);
    }

    /// <summary>
    /// A never-fetched directory counts as expired. For example, a fetch at 10:00 with LeaseHours
    /// 24 expires once now passes 10:00 the next day.
    /// </summary>
    public static bool LeaseExpired(MultiData d, DateTime now) =>
        d.LastDirectoryAt == null || d.LastDirectoryAt.Value.AddHours(d.LeaseHours) < now;

    /// <summary>
    /// Passed to limiter.Failure as the failure limit and block length in minutes.
    /// </summary>
    public const int UserFailLimit = 8;
    public const int UserBlockMinutes = 15;

    /// <summary>
    /// Limiter keys are per central user, so failures on any instance add up.
    /// </summary>
    public static bool CheckLogin(
        MultiData d, string instanceId, string centralId, string password, MultiLimiter limiter, DateTime now)
    {
        var key = "user|" + centralId;
        var u = d.Users.Find(u => u.Id == centralId);
        // A blocked key is refused before the password is checked.
        if (limiter.IsBlocked(key, now))
        {
            return false;
        }

        // Verify runs even when the user is unknown, receiving a null hash.
        var ok = MultiPassword.Verify(u?.PasswordHash, password);
        if (u is null || !ok)
        {
            // Failures are counted only for existing users; an audit entry is added when Failure
            // reports a block.
            if (u != null && limiter.Failure(key, now, UserFailLimit, UserBlockMinutes))
            {
                MultiAudit.Add("auth.locked", instanceId, "Peer/Verify", "blockiert", u.Name);
            }

            return false;
        }
        var access = For(Resolve(d, u), instanceId);
        // A correct password still fails for a disabled user, without access or login on this
        // instance, or when locked there.
        return !u.Disabled && access.Allowed && access.Permissions.Contains(Login) && !LockedOn(d, u, instanceId);
    }
}
