/*
 * Provides the account endpoints under BetterJellyfin/Accounts: "Me" routes act on the signed-in
 * user found through the id claim, and routes with the RequiresElevation policy let administrators
 * list, create, edit, enable, disable and delete accounts, including temporary ones. Account data
 * is split between Jellyfin's user manager and the plugin stores (MailStore, TempStore,
 * SecurityStore, SignupStore), which are reached through the application paths and keyed by
 * TempOps.Key of the user id. Most failures come back as an ordinary result with ok=false and a
 * message, and only a missing identity on the Me routes returns 401. Creation validates everything
 * first, then creates the user, then writes policy, password and store entries, and deletes the
 * user again if that second step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Anlegen, Bearbeiten, Freischalten und Löschen von Benutzern. Das eigene Konto ändert ein
/// Nutzer unter /Me selbst.
/// </summary>
[ApiController]
[Authorize]
[Route("BetterJellyfin/Accounts")]
public class AccountsController : ControllerBase
{
    /// <summary>
    /// Every plugin store is read and updated through these paths, so all the store calls below
    /// depend on it.
    /// </summary>
    private readonly IApplicationPaths _paths;
    private readonly IUserManager _users;
    private readonly ILibraryManager _library;
    private readonly ISessionManager _sessions;
    private readonly ILogger<AccountsController> _logger;

    public AccountsController(
        IApplicationPaths paths,
        IUserManager users,
        ILibraryManager library,
        ISessionManager sessions,
        ILogger<AccountsController> logger)
    {
        _paths = paths;
        _users = users;
        _library = library;
        _sessions = sessions;
        _logger = logger;
    }

    /// <summary>
    /// Errors are reported inside the body as ok=false with a German message, not as an HTTP error
    /// status, so clients must check the ok flag.
    /// </summary>
    private static ActionResult<object> Fail(string error) => new { ok = false, error };

    private static ActionResult<object> Done() => new { ok = true };

    // ----- das eigene Konto ----------------------------------------------------------------

    /// <summary>Der Guid des angemeldeten Benutzers, falls es ihn gibt.</summary>
    private Guid? Me()
    {
        // Returns null when the Jellyfin-UserId claim is missing or is not a Guid; the Me
        // endpoints turn that into 401.
        return Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var id) ? id : null;
    }

    /// <summary>
    /// Gives an empty string when no address is stored, so callers compare against "" rather than
    /// null.
    /// </summary>
    private string Address(Guid id) =>
        MailStore.Read(_paths).UserAddresses.GetValueOrDefault(TempOps.Key(id), string.Empty);

    /// <summary>
    /// An account is treated as temporary exactly when TempStore holds a profile under its key; no
    /// other flag is consulted.
    /// </summary>
    private bool IsTemp(Guid id) =>
        TempStore.Read(_paths).Profiles.ContainsKey(TempOps.Key(id));

    /// <summary>
    /// Prüft das aktuelle Passwort, damit niemand mit nur einer offen stehenden Sitzung eine fremde
    /// Adresse zur Mail‑Wiederherstellung unterschieben und sich damit das Konto zurücksetzen lassen kann.
    /// </summary>
    private async Task<bool> PasswordOk(User user, string? password)
    {
        // A null HasPassword also counts as no password, because only an explicit true leads to
        // the check.
        if (_users.GetUserDto(user).HasPassword != true)
        {
            return true; // ohne Passwort kann man sich ohnehin ohne weitere Abfrage anmelden.
        }

        try
        {
            var ip = ClientIpResolver.Text(HttpContext) ?? string.Empty;
            // A non-null result means the credentials were accepted; any thrown exception other
            // than cancellation counts as a rejection, and cancellation propagates to the caller.
            return await _users.AuthenticateUser(user.Username, password ?? string.Empty, ip, false)
                .ConfigureAwait(false) is not null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogInformation("Better-Jellyfin: Passwortprüfung von {User} abgelehnt", user.Username);
            return false;
        }
    }

    /// <summary>Name und Adresse setzen – ohne Name bleibt der alte bestehen.</summary>
    private async Task<string?> SaveAsync(User user, AccountInput input)
    {
        // A null Email leaves the stored address untouched, while an empty or blank one (after
        // Trim) removes it, which is why callers pass "" on purpose to clear it.
        var email = input.Email?.Trim();
        // The address is checked before any rename, so an invalid address returns before the
        // username is changed.
        if (!string.IsNullOrEmpty(email) && !Services.SmtpSender.ValidAddress(email))
        {
            return "Die E-Mail-Adresse ist ungültig.";
        }

        var name = input.Name?.Trim();
        // A blank name or one equal to the current username skips the rename; a rename rejected
        // with ArgumentException returns its message, and the address is then not saved.
        if (!string.IsNullOrEmpty(name) && name != user.Username)
        {
            try
            {
                await _users.RenameUser(user.Id, user.Username, name).ConfigureAwait(false);
            }
            catch (ArgumentException ex)
            {
                return ex.Message;
            }
        }

        if (email is not null)
        {
            var key = TempOps.Key(user.Id);
            // The callback reads the old address inside the same update that writes the new one
            // and returns it together with the login for the warning mail.
            var (previous, login) = MailStore.Update(_paths, settings =>
            {
                var before = settings.UserAddresses.GetValueOrDefault(key, string.Empty);
                if (email.Length == 0)
                {
                    settings.UserAddresses.Remove(key);
                }
                else
                {
                    settings.UserAddresses[key] = email;
                }

                return (before, login: user.Username);
            });
            if (previous.Length > 0 && !string.Equals(previous, email, StringComparison.OrdinalIgnoreCase))
            {
                // Eine Änderung der Adresse geht als Warnung an die alte Adresse.
                MailCenter.NotifyAddress(_paths, previous, login, "securityChange",
                    new Dictionary<string, string> { ["change"] = "Die E-Mail-Adresse deines Kontos wurde geändert." },
                    _logger);
            }
        }

        return null;
    }

    /// <summary>
    /// Löscht ein Konto samt aller Spuren. Gibt die Fehlermeldung zurück, sonst <c>null</c>.
    /// </summary>
    private async Task<string?> RemoveAsync(Guid id)
    {
        // Returns a message instead of throwing so that both DeleteMe and DeleteUser can pass it
        // straight to Fail.
        var user = _users.GetUserById(id);
        if (user is null)
        {
            return "Benutzer nicht gefunden.";
        }

        // The count runs only when the target is an admin. With two admins, deleting one sees a
        // count of 2 and goes ahead; with a sole admin the count is 1 and the delete is refused.
        if (_users.GetUserDto(user).Policy.IsAdministrator
            && _users.GetUsers().Count(u => _users.GetUserDto(u).Policy.IsAdministrator) <= 1)
        {
            return "Der letzte Administrator kann nicht gelöscht werden.";
        }

        try
        {
            // The Jellyfin user is deleted first, so a failed delete returns before any plugin
            // store data is removed.
            await _users.DeleteUserAsync(id).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return ex.Message;
        }

        var key = TempOps.Key(id);
        MailStore.Update(_paths, m => m.UserAddresses.Remove(key));
        TempStore.Update(_paths, d => d.Profiles.Remove(key));
        // The returned 0 is not used; all three security entries for the key are dropped in one
        // update.
        SecurityStore.Update(_paths, s =>
        {
            s.ForceChange.Remove(key);
            s.Changed.Remove(key);
            s.History.Remove(key);
            return 0;
        });
        // Signup requests are matched by the same key string used for the other stores.
        SignupStore.Update(_paths, d => d.Requests.RemoveAll(r => r.UserId == key));
        return null;
    }

    /// <summary>Das eigene Konto – bewusst nicht adminpflichtig.</summary>
    [HttpGet("Me")]
    public ActionResult<object> GetMe()
    {
        // Both a missing claim and a user who no longer exists give 401.
        if (Me() is not { } id || _users.GetUserById(id) is not { } user)
        {
            return Unauthorized();
        }

        // quickLogin is the inverse of IsHidden: an account visible on the login page counts as
        // having quick login on.
        return new
        {
            name = user.Username,
            address = Address(id),
            hasPassword = _users.GetUserDto(user).HasPassword,
            quickLogin = !_users.GetUserDto(user).Policy.IsHidden,
            temp = IsTemp(id),
            tempInfo = TempInfo(id)
        };
    }

    /// <summary><b>Nur das eigene Konto</b>, am angemeldeten Benutzer selbst erkannt.<br/>
    /// Name und E-Mail-Adresse bleiben gesperrt, solange der Nutzer ein temporäres Konto hat.</summary>
    [HttpPost("Me")]
    public async Task<ActionResult<object>> SaveMe([FromBody] AccountInput input)
    {
        if (Me() is not { } id || _users.GetUserById(id) is not { } user)
        {
            return Unauthorized();
        }

        if (IsTemp(id))
        {
            return Fail("Temporäre Zugänge können das nicht ändern.");
        }

        // Das Passwort ist nur nötig, wenn sich Name oder Adresse tatsächlich ändern.
        var renames = !string.IsNullOrWhiteSpace(input.Name)
            && input.Name!.Trim().Length > 0
            && input.Name.Trim() != user.Username;
        var newAddress = input.Email is not null
            && !string.Equals(input.Email.Trim(), Address(id), StringComparison.OrdinalIgnoreCase);
        // PasswordOk returns true for accounts without a password, so those can change name and
        // address without one.
        if ((renames || newAddress) && !await PasswordOk(user, input.Password).ConfigureAwait(false))
        {
            return Fail("Bitte gib zum Ändern von Name oder Adresse dein aktuelles Passwort richtig ein.");
        }

        var error = await SaveAsync(user, input).ConfigureAwait(false);
        return error is null ? Done() : Fail(error);
    }

    /// <summary>Der Komfort‑Schalter im eigenen Konto.</summary>
    [HttpPost("Me/QuickLogin")]
    public async Task<ActionResult<object>> SetMyQuickLogin([FromBody] AccountStateInput input)
    {
        if (Me() is not { } id || _users.GetUserById(id) is not { } user)
        {
            return Unauthorized();
        }

        if (IsTemp(id))
        {
            return Fail("Temporäre Zugänge erscheinen nicht auf der Anmeldeseite.");
        }

        // The whole policy is fetched from the DTO, one flag is changed, and the whole policy is
        // written back.
        var policy = _users.GetUserDto(user).Policy;
        // Enabled=true sets IsHidden=false, which puts the account on the login page.
        policy.IsHidden = !input.Enabled;
        await _users.UpdatePolicyAsync(id, policy).ConfigureAwait(false);
        return Done();
    }

    /// <summary>Das eigene Konto löschen – nur mit Passwort und Bestätigung des Benutzernamens.</summary>
    [HttpPost("Me/Delete")]
    public async Task<ActionResult<object>> DeleteMe([FromBody] AccountDeleteInput input)
    {
        if (Me() is not { } id || _users.GetUserById(id) is not { } user)
        {
            return Unauthorized();
        }

        if (IsTemp(id))
        {
            return Fail("Temporäre Zugänge werden vom Administrator verwaltet.");
        }

        // The confirmation must match the username exactly after trimming, including case.
        if (!string.Equals(input.Confirm?.Trim(), user.Username, StringComparison.Ordinal))
        {
            return Fail("Bitte gib zur Bestätigung deinen Benutzernamen ein.");
        }

        if (!await PasswordOk(user, input.Password).ConfigureAwait(false))
        {
            return Fail("Das Passwort stimmt nicht.");
        }

        // The name is saved before deletion so it can still be logged and sent to the admins
        // afterwards.
        var name = user.Username;
        var error = await RemoveAsync(id).ConfigureAwait(false);
        if (error is not null)
        {
            return Fail(error);
        }

        _logger.LogInformation("Better-Jellyfin: {User} hat das eigene Konto gelöscht", name);
        MailCenter.NotifyAdmins(_paths, _users, name, "adminAccountDeleted",
            new Dictionary<string, string>(), _logger);
        return Done();
    }

    // ----- Administration ------------------------------------------------------------------

    /// <summary>Alle Konten mit Status.</summary>
    [HttpGet("Users")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> ListUsers()
    {
        // The temp profiles are read once and now is fixed once, so every status in the list is
        // computed for the same moment.
        var temp = TempStore.Read(_paths).Profiles;
        var now = DateTime.UtcNow;
        return _users.GetUsers()
            .OrderBy(u => u.Username, StringComparer.OrdinalIgnoreCase)
            .Select(u =>
            {
                var key = TempOps.Key(u.Id);
                var dto = _users.GetUserDto(u);
                // Regular accounts have no profile here, so their temp field stays null.
                temp.TryGetValue(key, out var profile);
                return new
                {
                    id = key,
                    name = u.Username,
                    address = Address(u.Id),
                    isAdmin = dto.Policy.IsAdministrator,
                    disabled = dto.Policy.IsDisabled,
                    quickLogin = !dto.Policy.IsHidden,
                    lastLogin = dto.LastLoginDate,
                    photo = dto.PrimaryImageTag,
                    temp = profile is null ? null : Describe(profile, now)
                };
            })
            .ToList();
    }

    /// <summary>Verbrauch, Restzeit und letzter erledigter Titel eines temporären Kontos.</summary>
    private object? TempInfo(Guid id)
    {
        // Returns null for regular accounts, which GetMe sends as tempInfo.
        if (!TempStore.Read(_paths).Profiles.TryGetValue(TempOps.Key(id), out var p))
        {
            return null;
        }

        var leaves = TempOps.Leaves(_library, p);
        // watched counts only the granted leaves whose id appears in Completed, while completed
        // counts every entry. Example: 10 leaves and 12 completed entries, 7 of them among the
        // leaves, give episodes 10, watched 7, completed 12.
        var watched = leaves.Count(p.Completed.Contains);
        // Only set when AutoDisable is on and a DeleteAt exists. The value is rounded up and held
        // at least 1: 90.2 minutes left gives 91, and a deadline already past gives 1.
        var minutesLeft = p.AutoDisable && p.DeleteAt is { } at
            ? (int?)Math.Max(1, (int)Math.Ceiling((at - DateTime.UtcNow).TotalMinutes))
            : null;
        return new
        {
            episodes = leaves.Count,
            watched,
            completed = p.Completed.Count,
            autoDisable = p.AutoDisable,
            minutesLeft,
            // Der zuletzt erledigte Titel.
            lastTitle = p.Completed.Count > 0 ? TitleOf(p.Completed[^1]) : null
        };
    }

    private string? TitleOf(string id)
    {
        // An episode shows as "Series – Episode", any other item by its own name, and an id that
        // does not parse or no longer resolves gives null.
        return Guid.TryParse(id, out var guid) && _library.GetItemById(guid) is { } item
            ? item is Episode ep ? ep.SeriesName + " – " + ep.Name : item.Name
            : null;
    }

    /// <summary>
    /// The status is computed against the caller's now, not the current clock.
    /// </summary>
    private object Describe(TempProfile p, DateTime now) => new
    {
        p.DeleteAt,
        status = TempRules.Status(p, now),
        p.Note,
        p.ExpiresAt,
        p.MaxPlays,
        p.Plays,
        p.AutoDisable,
        p.Exclusive,
        p.SingleItem,
        p.Libraries,
        items = p.Items.Select(TempCard).ToList()
    };

    /// <summary>
    /// A season shows as "Series – Season", an item with a production year as its name followed by
    /// the year in parentheses, and an item that cannot be found as a placeholder.
    /// </summary>
    private string NameOf(string id)
    {
        if (!Guid.TryParse(id, out var guid) || _library.GetItemById(guid) is not { } item)
        {
            return "(nicht mehr vorhanden)";
        }

        return item is Season s ? s.SeriesName + " – " + s.Name
            : item.ProductionYear is { } year ? item.Name + " (" + year + ")"
            : item.Name;
    }

    /// <summary>
    /// Eine Karte für die Auswahlliste. Staffeln ohne eigenes Plakat zeigen stattdessen das ihrer Serie.
    /// </summary>
    private object TempCard(string id)
    {
        // A missing item still yields a card: its kind falls back to "Film", its name to the
        // placeholder from NameOf, and its cover to null.
        var item = Guid.TryParse(id, out var guid) ? _library.GetItemById(guid) : null;
        // Only a season with no primary image borrows its series; a series or movie without one
        // gets no cover.
        var poster = item is Season season && !season.HasImage(MediaBrowser.Model.Entities.ImageType.Primary)
            ? _library.GetItemById(season.SeriesId)
            : item;
        return new
        {
            id,
            name = NameOf(id),
            kind = item is MediaBrowser.Controller.Entities.TV.Series ? "Serie"
                : item is Season ? "Staffel"
                : "Film",
            cover = poster is not null && poster.HasImage(MediaBrowser.Model.Entities.ImageType.Primary)
                ? TempOps.Key(poster.Id) : null
        };
    }


    /// <summary>Name und Adresse eines Benutzers setzen.</summary>
    [HttpPost("Users/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> SaveUser([FromRoute] Guid id, [FromBody] AccountInput input)
    {
        // Unlike SaveMe, the admin path needs no password and also works for temporary accounts.
        if (_users.GetUserById(id) is not { } user)
        {
            return Fail("Benutzer nicht gefunden.");
        }

        var error = await SaveAsync(user, input).ConfigureAwait(false);
        return error is null ? Done() : Fail(error);
    }

    /// <summary>Ein Konto von der Anmeldeseite nehmen oder dort zeigen.</summary>
    [HttpPost("Users/{id}/QuickLogin")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> SetQuickLogin([FromRoute] Guid id, [FromBody] AccountStateInput input)
    {
        if (_users.GetUserById(id) is not { } user)
        {
            return Fail("Benutzer nicht gefunden.");
        }

        // Temporary accounts are always kept off the login page, so this switch is refused for
        // them.
        if (IsTemp(id))
        {
            return Fail("Temporäre Zugänge erscheinen nicht auf der Anmeldeseite.");
        }

        var policy = _users.GetUserDto(user).Policy;
        policy.IsHidden = !input.Enabled;
        await _users.UpdatePolicyAsync(id, policy).ConfigureAwait(false);
        return Done();
    }

    /// <summary>Ein Konto freischalten oder deaktivieren.</summary>
    [HttpPost("Users/{id}/State")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> SetState([FromRoute] Guid id, [FromBody] AccountStateInput input)
    {
        if (_users.GetUserById(id) is not { } user)
        {
            return Fail("Benutzer nicht gefunden.");
        }

        // Only disabling oneself is blocked; re-enabling one's own account is allowed.
        if (Me() is { } me && id == me && !input.Enabled)
        {
            return Fail("Du kannst dich nicht selbst deaktivieren.");
        }

        var key = TempOps.Key(id);
        var now = DateTime.UtcNow;

        // Einschalten verlängert nichts; ein abgelaufenes Konto bleibt aus und verlangt eine Anpassung.
        if (IsTemp(id))
        {
            // Update returns the callback's message. Enabling is refused when the profile has an
            // EndedReason or its expiry is at or before now (an expiry equal to now already
            // counts), while disabling always just sets Enabled=false.
            var error = TempStore.Update(_paths, d =>
            {
                var p = d.Profiles[key];
                if (input.Enabled && (p.EndedReason is not null || (p.ExpiresAt is { } end && end <= now)))
                {
                    return "Dieser Zugang ist abgelaufen. Bitte passe zuerst Ablauf oder Zähler an.";
                }

                p.Enabled = input.Enabled;
                return null;
            });
            if (error is not null)
            {
                return Fail(error);
            }
        }

        // Enabling clears IsDisabled directly. Disabling, for regular and temporary accounts
        // alike, goes through TempOps.LockAsync so that a running session is also ended.
        if (input.Enabled)
        {
            var policy = _users.GetUserDto(user).Policy;
            policy.IsDisabled = false;
            await _users.UpdatePolicyAsync(id, policy).ConfigureAwait(false);
        }
        else
        {
            // Beim Deaktivieren fliegt auch eine laufende Sitzung raus.
            await TempOps.LockAsync(_users, _sessions, id).ConfigureAwait(false);
        }

        return Done();
    }

    /// <summary>Einen Benutzer löschen.</summary>
    [HttpDelete("Users/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> DeleteUser([FromRoute] Guid id)
    {
        // An admin cannot delete their own account here; that path runs through DeleteMe with the
        // password and name confirmation.
        if (Me() is { } me && id == me)
        {
            return Fail("Das eigene Konto löschst du unter „Meine Anpassungen“ im Profil.");
        }

        var error = await RemoveAsync(id).ConfigureAwait(false);
        return error is null ? Done() : Fail(error);
    }

    // ----- temporäre Zugänge ----------------------------------------------------------------

    /// <summary>Die oberen Bibliotheken für die Freigabe-Auswahl.</summary>
    [HttpGet("Temp/Libraries")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> Libraries()
    {
        // Only CollectionFolder children of the root folder are offered, sorted by name.
        return _library.GetUserRootFolder().Children
            .OfType<MediaBrowser.Controller.Entities.CollectionFolder>()
            .OrderBy(f => f.Name)
            .Select(f => new { id = TempOps.Key(f.Id), name = f.Name })
            .ToList();
    }

    /// <summary>Filme und Serien zum Ankreuzen, per Volltextsuche.</summary>
    [HttpGet("Temp/Search")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> Search([FromQuery] string? q)
    {
        // Terms shorter than two characters after trimming return an empty list; otherwise at most
        // 20 movies and series are returned.
        var term = (q ?? string.Empty).Trim();
        if (term.Length < 2)
        {
            return new List<object>();
        }

        return _library.GetItemList(new MediaBrowser.Controller.Entities.InternalItemsQuery
        {
            SearchTerm = term,
            IncludeItemTypes = new[] { Jellyfin.Data.Enums.BaseItemKind.Movie, Jellyfin.Data.Enums.BaseItemKind.Series },
            Recursive = true,
            Limit = 20
        })
            .Select(i => TempCard(TempOps.Key(i.Id)))
            .ToList();
    }

    /// <summary>Die Staffeln einer Serie – zum gezielten Freigeben einzelner Staffeln.</summary>
    [HttpGet("Temp/Seasons")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> Seasons([FromQuery] Guid series)
    {
        // An id that is missing or is not a series gives an empty list instead of an error.
        if (_library.GetItemById(series) is not MediaBrowser.Controller.Entities.TV.Series)
        {
            return new List<object>();
        }

        return _library.GetItemList(new MediaBrowser.Controller.Entities.InternalItemsQuery
        {
            ParentId = series,
            IncludeItemTypes = new[] { Jellyfin.Data.Enums.BaseItemKind.Season },
            IsVirtualItem = false
        })
            .OrderBy(s => s.IndexNumber ?? int.MaxValue)
            .Select(s => TempCard(TempOps.Key(s.Id)))
            .ToList();
    }

    /// <summary>Überträgt die Eingaben auf das Profil und prüft sie; gibt die Fehlermeldung zurück, sonst <c>null</c>.</summary>
    private string? Fill(TempProfile p, TempInput input, DateTime now)
    {
        // Fill overwrites only the fields taken from the input; Created, Enabled, Plays,
        // LastStarts, Completed, EndedReason and DeleteAt are left as the caller set them.
        p.Note = (input.Note ?? string.Empty).Trim();
        // Entries that do not parse are dropped, and duplicates are removed after conversion to
        // key form.
        p.Items = (input.Items ?? new List<string>())
            .Select(i => Guid.TryParse(i, out var g) ? TempOps.Key(g) : string.Empty)
            .Where(i => i.Length > 0)
            .Distinct()
            .ToList();

        p.Parents = new List<string>();
        foreach (var id in p.Items)
        {
            // The first entry that is not an existing movie, series or season aborts the fill; the
            // half-filled profile is harmless because both callers discard it on error.
            if (_library.GetItemById(Guid.Parse(id)) is not (Movie or Series or Season))
            {
                return "Freigeben lassen sich nur vorhandene Filme, Serien und Staffeln.";
            }

            // Each granted season records its series key in Parents once, however many of its
            // seasons are chosen.
            if (_library.GetItemById(Guid.Parse(id)) is MediaBrowser.Controller.Entities.TV.Season s
                && !p.Parents.Contains(TempOps.Key(s.SeriesId)))
            {
                p.Parents.Add(TempOps.Key(s.SeriesId));
            }
        }

        p.Libraries = (input.Libraries ?? new List<string>())
            .Select(i => Guid.TryParse(i, out var g) ? TempOps.Key(g) : string.Empty)
            .Where(i => i.Length > 0)
            .Distinct()
            .ToList();
        p.SingleItem = input.SingleItem;
        // SingleItem forces Exclusive on, while Exclusive alone leaves SingleItem off.
        p.Exclusive = input.Exclusive || input.SingleItem;
        // A positive DurationHours wins: 48 gives now plus 48 hours whatever ExpiresAt says. At 0
        // or below, ExpiresAt is converted to UTC, and an absent one means no expiry.
        p.ExpiresAt = input.DurationHours > 0
            ? now.AddHours(input.DurationHours)
            : input.ExpiresAt?.ToUniversalTime();
        // A negative play limit is stored as 0.
        p.MaxPlays = Math.Max(0, input.MaxPlays);
        p.AutoDisable = input.AutoDisable;

        // Validation runs only after every field is set, so the rules see the finished profile.
        return TempRules.Validate(p, now);
    }

    /// <summary>Ein reguläres Konto anlegen: alle Bibliotheken oder eine Auswahl.</summary>
    [HttpPost("Local")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> CreateLocal([FromBody] LocalUserInput input)
    {
        // Every check runs before CreateUserAsync, so a rejected request creates no user.
        var name = (input.Name ?? string.Empty).Trim();
        var password = input.Password ?? string.Empty;
        var email = (input.Email ?? string.Empty).Trim();
        if (name.Length == 0 || password.Length == 0)
        {
            return Fail("Bitte gib Name und Passwort an.");
        }

        // This check does not replace the ArgumentException handling below, which still returns
        // the manager's own message.
        if (_users.GetUserByName(name) is not null)
        {
            return Fail("Dieser Benutzername ist schon vergeben.");
        }

        // Password rules apply only when they are switched on in the security settings.
        var rules = SecurityStore.Read(_paths);
        if (rules.RulesEnabled)
        {
            var why = PasswordRules.Check(rules, password);
            if (why is not null)
            {
                return Fail(why);
            }
        }

        if (email.Length > 0 && !SmtpSender.ValidAddress(email))
        {
            return Fail("Die E-Mail-Adresse ist ungültig.");
        }

        // Ids that do not parse become Guid.Empty and are filtered out along with duplicates.
        var folders = (input.Libraries ?? new List<string>())
            .Select(i => Guid.TryParse(i, out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty)
            .Distinct()
            .ToArray();
        // Admins and all-library accounts need no library selection; everyone else needs at least
        // one valid id.
        if (!input.Admin && !input.AllLibraries && folders.Length == 0)
        {
            return Fail("Bitte wähle mindestens eine Bibliothek.");
        }

        User user;
        try
        {
            user = await _users.CreateUserAsync(name).ConfigureAwait(false);
        }
        catch (ArgumentException ex)
        {
            return Fail(ex.Message);
        }

        try
        {
            var policy = _users.GetUserDto(user).Policy;
            policy.IsAdministrator = input.Admin;
            // Admin implies access to all folders and downloads, and the folder list is emptied
            // whenever all folders are enabled.
            policy.EnableAllFolders = input.Admin || input.AllLibraries;
            policy.EnabledFolders = policy.EnableAllFolders ? Array.Empty<Guid>() : folders;
            policy.EnableContentDownloading = input.Admin || input.AllowDownload;

            await _users.UpdatePolicyAsync(user.Id, policy).ConfigureAwait(false);
            await _users.ChangePassword(user.Id, password).ConfigureAwait(false);

            // "N" formats the Guid as 32 hex digits without hyphens; this string keys the password
            // history and the stored address.
            var id = user.Id.ToString("N");
            PasswordRules.NoteChange(_paths, id, null, password, DateTime.UtcNow);
            if (email.Length > 0)
            {
                MailStore.Update(_paths, m => m.UserAddresses[id] = email);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Ein halb angelegtes Konto bliebe als Geisterzugang mit leerem Passwort stehen.
            _logger.LogWarning(ex, "Better-Jellyfin: Benutzer {Name} konnte nicht angelegt werden", name);
            // If this rollback delete itself throws, that exception propagates and the failure
            // message is not returned.
            await _users.DeleteUserAsync(user.Id).ConfigureAwait(false);
            return Fail("Der Benutzer konnte nicht angelegt werden.");
        }

        _logger.LogInformation("Better-Jellyfin: Benutzer {Name} wurde angelegt", name);
        return Done();
    }

    /// <summary>Einen temporären Zugang anlegen: Name und Passwort, Inhalt zum Ankreuzen.</summary>
    [HttpPost("Temp")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> CreateTemp([FromBody] TempInput input)
    {
        var now = DateTime.UtcNow;
        var profile = new TempProfile { Created = now };
        // Fill runs first, so content errors are reported before name and password are checked.
        var error = Fill(profile, input, now);
        if (error is not null)
        {
            return Fail(error);
        }

        var name = (input.Name ?? string.Empty).Trim();
        var password = input.Password ?? string.Empty;
        if (name.Length == 0 || password.Length == 0)
        {
            return Fail("Bitte gib Name und Passwort an.");
        }

        var rules = SecurityStore.Read(_paths);
        if (rules.RulesEnabled)
        {
            var why = PasswordRules.Check(rules, password);
            if (why is not null)
            {
                return Fail(why);
            }
        }

        if (!string.IsNullOrWhiteSpace(input.Email) && !Services.SmtpSender.ValidAddress(input.Email.Trim()))
        {
            return Fail("Die E-Mail-Adresse ist ungültig.");
        }

        User user;
        try
        {
            user = await _users.CreateUserAsync(name).ConfigureAwait(false);
        }
        catch (ArgumentException ex)
        {
            return Fail(ex.Message);
        }

        try
        {
            profile.UserId = TempOps.Key(user.Id);
            // The profile is stored before the policy is applied; on failure the rollback removes
            // it again before deleting the user.
            TempStore.Update(_paths, d => d.Profiles[profile.UserId] = profile);
            await TempOps.ApplyPolicyAsync(_users, _library, user, profile, now).ConfigureAwait(false);
            await _users.ChangePassword(user.Id, password).ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(input.Email))
            {
                var email = input.Email.Trim();
                MailStore.Update(_paths, m => m.UserAddresses[profile.UserId] = email);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Ein halb angelegtes Konto bliebe als Geisterzugang mit leerem Passwort stehen.
            _logger.LogWarning(ex, "Better-Jellyfin: Temporärer Zugang {Name} konnte nicht angelegt werden", name);
            TempStore.Update(_paths, d => d.Profiles.Remove(profile.UserId));
            await _users.DeleteUserAsync(user.Id).ConfigureAwait(false);
            return Fail("Der Zugang konnte nicht angelegt werden.");
        }

        _logger.LogInformation("Better-Jellyfin: Temporärer Zugang {Name} wurde angelegt", name);
        return Done();
    }

    /// <summary>Einen temporären Zugang samt Name und Adresse ändern.</summary>
    [HttpPost("Temp/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> EditTemp([FromRoute] Guid id, [FromBody] TempInput input)
    {
        var key = TempOps.Key(id);
        // Both the Jellyfin user and its temp profile must exist, otherwise the edit is refused as
        // a vanished account.
        if (_users.GetUserById(id) is not { } user || !TempStore.Read(_paths).Profiles.TryGetValue(key, out var existing))
        {
            return Fail("Dieser Zugang existiert nicht mehr.");
        }

        var now = DateTime.UtcNow;
        // The profile is rebuilt from scratch. ResetCounters clears plays, last starts and
        // completed titles, otherwise they carry over, while EndedReason and DeleteAt are
        // recomputed below.
        var next = new TempProfile
        {
            UserId = key,
            Created = existing.Created,
            Enabled = existing.Enabled,
            Plays = input.ResetCounters ? 0 : existing.Plays,
            LastStarts = input.ResetCounters ? new Dictionary<string, DateTime>() : existing.LastStarts,
            Completed = input.ResetCounters ? new List<string>() : existing.Completed
        };
        var error = Fill(next, input, now);
        if (error is not null)
        {
            return Fail(error);
        }

        // Was vor der Änderung bereits zu Ende war, bleibt zu Ende.
        var finished = TempRules.WatchedEverything(next, TempOps.Leaves(_library, next));
        // Example: an account ended by "watched" whose admin adds a season is no longer finished,
        // so EndedReason stays null and the account is active again; any earlier reason other than
        // "watched" is kept only while the plays remain used up.
        if (TempRules.PlaysUsedUp(next, now))
        {
            next.EndedReason = existing.EndedReason ?? "plays";
        }
        else if (finished && existing.EndedReason == "watched")
        {
            next.EndedReason = "watched";
        }

        // Eine Löschfrist nur, wenn alles gesehen ist und nichts anderes das Konto beendet hat.
        next.DeleteAt = finished && next.EndedReason is null
            ? existing.DeleteAt ?? now + TempRules.DeleteDelay
            : null;

        // Ein neues Passwort muss den eigenen Regeln genügen.
        var password = input.Password ?? string.Empty;
        // Rules are checked only for a non-empty password, since an empty one keeps the current
        // password.
        var rules = SecurityStore.Read(_paths);
        if (password.Length > 0 && rules.RulesEnabled)
        {
            var why = PasswordRules.Check(rules, password);
            if (why is not null)
            {
                return Fail(why);
            }
        }

        // Email ?? "" means an edit that sends no email removes the stored address, and a blank
        // name keeps the current one. A failure here returns before the profile is saved.
        var account = await SaveAsync(user, new AccountInput { Name = input.Name, Email = input.Email ?? string.Empty })
            .ConfigureAwait(false);
        if (account is not null)
        {
            return Fail(account);
        }

        // The new profile is stored before the policy is applied from it.
        TempStore.Update(_paths, d => d.Profiles[key] = next);
        await TempOps.ApplyPolicyAsync(_users, _library, user, next, now).ConfigureAwait(false);

        // Ein leeres Passwortfeld lässt das bisherige Passwort stehen.
        if (password.Length > 0)
        {
            await _users.ChangePassword(id, password).ConfigureAwait(false);
        }

        // An account that is no longer active after the edit is locked at once, which also ends
        // any running session.
        if (!TempRules.Active(next, now))
        {
            await TempOps.LockAsync(_users, _sessions, id).ConfigureAwait(false);
        }

        return Done();
    }
}
