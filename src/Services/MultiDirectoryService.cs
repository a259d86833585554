/*
 * On the authority, PushAllAsync sends every paired, enabled, unrevoked instance it manages that
 * instance's own list of directory entries, then fetches the instance's libraries and records the
 * outcome in the MultiStore data. On a follower, ApplyAsync turns received entries into local
 * accounts plus shadow records, and locks accounts whose central user is no longer listed.
 * EnforceLeaseAsync locks all allowed shadows once the lease has expired. VerifyLoginAsync runs
 * before the server's own login and has the authority check a central user's password. ApplyAsync
 * and EnforceLeaseAsync share one semaphore, and all of them read and write the same stored data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using Microsoft.AspNetCore.Http;
using Jellyfin.Plugin.BetterJellyfin.Api;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Das zentrale Verzeichnis zwischen den Instanzen: die Quelle verteilt es (PushAllAsync), die Folger
/// legen für jeden zentralen Benutzer ein lokales Konto an (ApplyAsync), sperren es nach Ablauf der
/// Frist ohne Kontakt (EnforceLeaseAsync) und lassen das Passwort bei der Quelle prüfen (VerifyLoginAsync).
/// </summary>
public class MultiDirectoryService
{
    /// <summary>
    /// Request paths on the other instance; MultiGuard lets a Peer/Directory request carry up to 4
    /// MiB, while the other peer calls are limited to 64 KiB.
    /// </summary>
    private const string DirectoryPath = "/BetterJellyfin/Multi/Peer/Directory";
    private const string LibrariesPath = "/BetterJellyfin/Multi/Peer/Libraries";
    private const string VerifyPath = "/BetterJellyfin/Multi/Peer/Verify";

    /// <summary>
    /// Case-insensitive, so a library list binds even when its property names differ in case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly IApplicationPaths _paths;
    private readonly IUserManager _users;
    private readonly ILogger<MultiDirectoryService> _logger;

    /// <summary>Apply and the lease run one at a time, so an account is never created twice.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public MultiDirectoryService(IApplicationPaths paths, IUserManager users, ILogger<MultiDirectoryService> logger)
    {
        _paths = paths;
        _users = users;
        _logger = logger;
        // Built-in roles are brought up to date as soon as the service is constructed.
        EnsureRoles();
    }

    /// <summary>Die eingebauten Rollen stehen immer im Verzeichnis, ältere Rechte werden nachgezogen.</summary>
    private void EnsureRoles()
    {
        var d = MultiStore.Read(_paths);
        var builtin = MultiAccess.BuiltinRoles();
        // The store is left alone if it cannot be read, or if the rights version is current and
        // every built-in role is stored under its id with the Builtin flag.
        if (d.Unreadable || (d.RightsVersion >= MultiAccess.RightsVersion
            && builtin.All(b => d.Roles.Exists(r => r.Id == b.Id && r.Builtin))))
        {
            return;
        }

        MultiStore.Update(_paths, data =>
        {
            // Stored built-in roles are dropped and the current definitions are inserted at the
            // front, so outdated copies are replaced; Migrate then adjusts the remaining data.
            data.Roles.RemoveAll(r => r.Builtin);
            data.Roles.InsertRange(0, builtin);
            MultiAccess.Migrate(data);
            return 0;
        });
    }

    /// <summary>Verteilt das Verzeichnis im Hintergrund; Fehler landen nur im Protokoll.</summary>
    public void PushInBackground() => _ = Task.Run(async () =>
    {
        // The task is not awaited, so failures are caught here instead of going unobserved.
        try
        {
            await PushAllAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Better-Jellyfin: Verzeichnis nicht verteilt");
        }
    });

    /// <summary>Sendet jeder verwalteten Instanz ihre Fassung des Verzeichnisses und holt ihre Bibliotheken.</summary>
    public async Task PushAllAsync(CancellationToken token)
    {
        var d = MultiStore.Read(_paths);
        if (d.Unreadable || !d.Enabled || !MultiAccess.IsAuthority(d))
        {
            return;
        }

        // Instances are filtered and copied into a list before any awaits, because the loop sends
        // requests and writes the store for each one.
        foreach (var inst in d.Instances.Where(i => i.Paired && i.Enabled && !i.Revoked && MultiAccess.Manages(d, i)).ToList())
        {
            // Every instance receives the same version number but only the entries EntriesFor
            // selects for its id.
            var push = new MultiDirectoryPush { Version = d.DirectoryVersion, Users = MultiAccess.EntriesFor(d, inst.Id) };
            var sent = await MultiClient.SendAsync(_paths, d, inst, HttpMethod.Post, DirectoryPath, JsonSerializer.Serialize(push), token).ConfigureAwait(false);
            List<MultiLibrary>? libraries = null;
            // Libraries are fetched only after a successful push; if the listing fails, libraries
            // stays null and the stored list is kept (see the assignment below).
            if (sent.Ok)
            {
                var listed = await MultiClient.SendAsync(_paths, d, inst, HttpMethod.Get, LibrariesPath, null, token).ConfigureAwait(false);
                libraries = listed.Ok ? ReadLibraries(listed.Body) : null;
            }

            var now = DateTime.UtcNow;
            // The instance is looked up again inside the update, because it may have been removed
            // while the requests ran.
            MultiStore.Update(_paths, data =>
            {
                var node = data.Instances.Find(i => i.Id == inst.Id);
                if (node is not null)
                {
                    // A success clears the old error; LastDirectoryPush advances only on success,
                    // so it shows the last push that arrived.
                    node.DirectoryError = sent.Ok ? string.Empty : sent.Error;
                    if (sent.Ok)
                    {
                        node.LastDirectoryPush = now;
                    }

                    node.Libraries = libraries ?? node.Libraries;
                }

                return 0;
            });
            MultiAudit.Add("directory.push", inst.Domain, "Peer/Directory", sent.Ok ? "ok" : "fehler",
                sent.Ok ? "Fassung " + d.DirectoryVersion + ", " + push.Users.Count + " Benutzer" : sent.Error);
        }
    }

    private static List<MultiLibrary>? ReadLibraries(string body)
    {
        try
        {
            // Only entries whose id is 1–64 characters long and whose name is at most 200
            // characters are kept, and at most 500 of them. A JSON null body becomes an empty
            // list, which replaces the stored libraries, whereas malformed JSON returns null,
            // which keeps them.
            return (JsonSerializer.Deserialize<List<MultiLibrary>>(body, Json) ?? new())
                .Where(l => l.Id.Length is > 0 and <= 64 && l.Name.Length <= 200).Take(500).ToList();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// An empty or unparsable LocalId becomes Guid.Empty.
    /// </summary>
    private static Guid LocalGuid(MultiShadow shadow) => Guid.TryParse(shadow.LocalId, out var id) ? id : Guid.Empty;

    /// <summary>Übernimmt die Einträge der Quelle: lokale Konten anlegen, anpassen, entziehen.</summary>
    public async Task ApplyAsync(List<MultiDirectoryEntry> users)
    {
        // Creating and locking accounts run one at a time, so a second apply cannot create the
        // same account again.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var d = MultiStore.Read(_paths);
            // Entries without a central id or name are dropped, and duplicates keep their first
            // occurrence: two entries with CentralId "a" yield only the first.
            var entries = MultiAccess.Admissible(d, users ?? new()).Where(e => e.CentralId.Length > 0 && e.Name.Length > 0)
                .GroupBy(e => e.CentralId, StringComparer.Ordinal).Select(g => g.First()).ToList();
            // The shadow list is rebuilt from scratch and replaces the stored one at the end, so a
            // conflict shadow whose user is no longer listed disappears.
            var shadows = new List<MultiShadow>();
            var now = DateTime.UtcNow;
            foreach (var entry in entries)
            {
                var shadow = d.Shadows.Find(s => s.CentralId == entry.CentralId);
                // A shadow whose local account has been deleted is handled like a new user.
                var local = shadow is null ? null : _users.GetUserById(LocalGuid(shadow));
                if (local is null)
                {
                    // A local account of the same name that is not this user's shadow is never taken
                    // over; the conflict is shown on the authority's directory page.
                    if (_users.GetUserByName(entry.Name) is not null)
                    {
                        shadows.Add(new MultiShadow { CentralId = entry.CentralId, Name = entry.Name, Email = entry.Email, Conflict = true });
                        // The conflict is audited only when the previous shadow was not already a
                        // conflict, so repeated applies do not log it again.
                        if (shadow is not { Conflict: true })
                        {
                            MultiAudit.Add("directory.conflict", entry.Name, "Peer/Directory", "fehler", "Lokales Konto gleichen Namens");
                        }

                        continue;
                    }

                    local = await _users.CreateUserAsync(entry.Name).ConfigureAwait(false);
                    // The local password is random: a central user signs in with the password the
                    // authority checks (VerifyLoginAsync).
                    await _users.ChangePassword(local.Id, Convert.ToHexString(RandomNumberGenerator.GetBytes(32))).ConfigureAwait(false);
                    MultiAudit.Add("directory.created", entry.Name, "Peer/Directory", "ok", entry.CentralId);
                }

                // A renamed central user keeps the account, under the new name unless that is taken.
                if (!string.Equals(local.Username, entry.Name, StringComparison.Ordinal) && (_users.GetUserByName(entry.Name) is not { } other || other.Id == local.Id))
                {
                    // The rename happens only when the name differs and the new name is either
                    // free or already belongs to this same account.
                    await _users.RenameUser(local.Id, local.Username, entry.Name).ConfigureAwait(false);
                }

                // The policy fields below are set from the entry on every apply, so local edits to
                // them are overwritten; clearing IsDisabled re-enables an account that was locked
                // earlier.
                var policy = _users.GetUserDto(local).Policy;
                policy.IsDisabled = false;
                policy.IsAdministrator = entry.Permissions.Contains(MultiAccess.AdminFull);
                // Administrators always get all libraries; in that case the folder list is empty,
                // and otherwise library ids that cannot be parsed are left out.
                policy.EnableAllFolders = entry.AllLibraries || policy.IsAdministrator;
                policy.EnabledFolders = policy.EnableAllFolders
                    ? Array.Empty<Guid>()
                    : entry.Libraries.Select(l => Guid.TryParse(l, out var g) ? g : Guid.Empty).Where(g => g != Guid.Empty).ToArray();
                policy.BlockedTags = entry.BlockedTags.ToArray();
                policy.MaxParentalRating = entry.MaxParentalRating;
                await _users.UpdatePolicyAsync(local.Id, policy).ConfigureAwait(false);
                shadows.Add(new MultiShadow
                {
                    LocalId = local.Id.ToString("N"),
                    CentralId = entry.CentralId,
                    Name = entry.Name,
                    Email = entry.Email,
                    Allowed = true,
                    Permissions = entry.Permissions.ToList(),
                    LastSync = now,
                });
            }

            // Central users that are no longer listed keep their shadow, but their account is locked.
            foreach (var gone in d.Shadows.Where(s => !s.Conflict && !entries.Exists(e => e.CentralId == s.CentralId)))
            {
                // Conflict shadows are excluded here. A removed user's shadow is kept with its old
                // LastSync, while Allowed and Permissions are not copied over.
                await LockAsync(gone).ConfigureAwait(false);
                shadows.Add(new MultiShadow { LocalId = gone.LocalId, CentralId = gone.CentralId, Name = gone.Name, Email = gone.Email, LastSync = gone.LastSync });
            }

            MultiStore.Update(_paths, data =>
            {
                data.Shadows = shadows;
                return 0;
            });
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task LockAsync(MultiShadow shadow)
    {
        // A shadow without a local account has nothing to lock.
        if (_users.GetUserById(LocalGuid(shadow)) is not { } local)
        {
            return;
        }

        var policy = _users.GetUserDto(local).Policy;
        // The policy is written only when the account is not already disabled.
        if (!policy.IsDisabled)
        {
            policy.IsDisabled = true;
            await _users.UpdatePolicyAsync(local.Id, policy).ConfigureAwait(false);
        }
    }

    /// <summary>Ohne Verzeichnis von der Quelle innerhalb der Frist werden die zentralen Benutzer ausgesperrt.</summary>
    public async Task EnforceLeaseAsync()
    {
        var d = MultiStore.Read(_paths);
        // Only a follower with at least one allowed shadow and an expired lease locks anything;
        // the authority never locks its own users.
        if (d.Unreadable || !d.Enabled || MultiAccess.IsAuthority(d) || !d.Shadows.Exists(s => s.Allowed)
            || !MultiAccess.LeaseExpired(d, DateTime.UtcNow))
        {
            return;
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var locked = new List<string>();
            foreach (var shadow in d.Shadows.Where(s => s.Allowed))
            {
                await LockAsync(shadow).ConfigureAwait(false);
                locked.Add(shadow.CentralId);
            }

            MultiStore.Update(_paths, data =>
            {
                // With Allowed cleared, later lease checks find no allowed shadow and skip, until
                // the next ApplyAsync allows the shadows again.
                data.Shadows.Where(s => locked.Contains(s.CentralId)).ToList().ForEach(s => s.Allowed = false);
                return 0;
            });
            MultiAudit.Add("directory.lease", d.AuthorityId, "Watcher", "blockiert",
                locked.Count + " zentrale Benutzer gesperrt: seit " + d.LeaseHours + " Stunden kein Verzeichnis von der Quelle");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Meldet sich ein zentraler Benutzer auf dieser Instanz an, prüft die Quelle sein Passwort
    /// (Peer/Verify). Stimmt es, wird es das lokale Passwort, so dass die Anmeldung des Servers gelingt;
    /// lehnt die Quelle ab, wird das lokale Passwort verworfen. Ist die Quelle nicht erreichbar, gilt das
    /// zuletzt bestätigte Passwort.
    /// </summary>
    public async Task VerifyLoginAsync(HttpContext context)
    {
        // Buffering lets the body be rewound to position 0 in the finally block, so the server can
        // still bind the same login request afterwards.
        context.Request.EnableBuffering();
        string name;
        string password;
        try
        {
            using var body = await JsonDocument.ParseAsync(context.Request.Body, default, context.RequestAborted).ConfigureAwait(false);
            name = Field(body.RootElement, "Username");
            password = Field(body.RootElement, "Pw");
        }
        catch (JsonException)
        {
            // A body that is not JSON leaves the login entirely to the server.
            return;
        }
        finally
        {
            context.Request.Body.Position = 0;
        }

        var d = MultiStore.Read(_paths);
        // The name is matched without regard to case, and only against allowed shadows without a
        // conflict; on the authority itself nothing is checked.
        var shadow = d.Shadows.Find(s => s.Allowed && !s.Conflict && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        var authority = d.Instances.Find(i => i.Id == d.AuthorityId && i.Paired);
        if (shadow is null || authority is null || MultiAccess.IsAuthority(d) || _users.GetUserById(LocalGuid(shadow)) is not { } local)
        {
            return;
        }

        var result = await MultiClient.SendAsync(_paths, d, authority, HttpMethod.Post, VerifyPath,
            JsonSerializer.Serialize(new MultiVerifyInput { CentralId = shadow.CentralId, Password = password }), context.RequestAborted).ConfigureAwait(false);
        // If the authority fails to answer, the local password stays as it is, which is the one
        // the authority last confirmed.
        if (!result.Ok)
        {
            MultiAudit.Add("auth.central", authority.Domain, "Peer/Verify", "fehler", result.Error);
            return;
        }

        bool accepted;
        try
        {
            using var answer = JsonDocument.Parse(result.Body);
            // Only a literal JSON true in "success" counts as acceptance; a missing field or any
            // other value counts as a rejection.
            accepted = answer.RootElement.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return;
        }

        // On acceptance, the submitted password becomes the local one. On rejection, 32 random
        // bytes (64 hex characters) replace it, so the server's own login that follows fails.
        await _users.ChangePassword(local.Id, accepted ? password : Convert.ToHexString(RandomNumberGenerator.GetBytes(32))).ConfigureAwait(false);
    }

    /// <summary>Like the server's binding, the field name is matched without regard to case.</summary>
    private static string Field(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object
            && root.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value is { ValueKind: JsonValueKind.String } v
            ? v.GetString() ?? string.Empty
            : string.Empty;
}
