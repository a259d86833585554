/*
 * Serves the multi-instance module over HTTP under BetterJellyfin/Multi, with admin endpoints
 * behind the RequiresElevation policy and anonymous peer endpoints that another instance calls.
 * Admin changes run through MultiStore.Update with a lambda that edits the stored data and returns
 * a value (null, false, 0, a name or the data) that the action uses to choose between Fail and
 * success. Each successful change is then written to the audit log through Log. Pairing needs a
 * fixed order: Create registers the other instance under a fresh invite id and hands out a code,
 * the other side's Import decodes it and posts Peer/Confirm, and Confirm swaps the invite id for
 * the caller's instance id. Rotate sends a new secret to Peer/Rotate and stores it locally only
 * after that call succeeds, and Replace keeps the old secret for a short grace period on both
 * sides.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Multi-Jellyfin: Instanzen koppeln, Freigaben, IP-Listen, Audit, Test, Rotation.</summary>
[ApiController]
[Route("BetterJellyfin/Multi")]
public class MultiController : ControllerBase
{
    /// <summary>
    /// Application paths that every store read and write in this controller is given.
    /// </summary>
    private readonly IApplicationPaths _paths;
    /// <summary>
    /// Used only as the logger passed to MultiService.CheckAsync.
    /// </summary>
    private readonly ILogger<MultiController> _logger;

    /// <summary>
    /// Marks a pairing code. MakeCode puts it in front of the base64 body, and ReadCode rejects any
    /// text that does not start with it.
    /// </summary>
    private const string CodePrefix = "BJM1.";

    /// <summary>
    /// How long a fresh or renewed invite stays open. Create and NewCode set InviteExpires to now
    /// plus this value.
    /// </summary>
    private static readonly TimeSpan InviteLife = TimeSpan.FromHours(24);
    /// <summary>
    /// Grace period for a replaced secret. Replace sets PreviousUntil to now plus ten minutes.
    /// </summary>
    private static readonly TimeSpan OldTokenLife = TimeSpan.FromMinutes(10);

    public MultiController(IApplicationPaths paths, ILogger<MultiController> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    /// <summary>Fehler mit lesbarer Meldung für die Oberfläche.</summary>
    private static ActionResult<object> Fail(string error) => new { ok = false, error };

    /// <summary>Erfolg.</summary>
    private static ActionResult<object> Done() => new { ok = true };

    /// <summary>Herkunft der Anfrage für das Protokoll.</summary>
    private string Source() => MultiService.SourceLabel(HttpContext, MultiStore.Read(_paths)) ?? "?";

    /// <summary>
    /// Always records the result "ok". Failure paths call MultiAudit.Add themselves with "fehler"
    /// and the error text. Source() reads the store again on each call.
    /// </summary>
    private void Log(string type, string reason) => MultiAudit.Add(type, Source(), Request.Path.Value ?? string.Empty, "ok", reason);

    // ---------------------------------------------------------------
    // Admin: Zustand, Einstellungen
    // ---------------------------------------------------------------

    private static string UrlOf(MultiInstance i) => "https://" + i.Domain + (i.Port == 443 ? string.Empty : ":" + i.Port) + i.BasePath;

    /// <summary>Sicht einer Instanz mit dem aktuellen Stand.</summary>
    private object View(MultiInstance i) => View(MultiStore.Read(_paths), i);

    private static object View(MultiData d, MultiInstance i) => new
    {
        Relation = MultiAccess.Relation(d, i),
        Id = i.Id,
        i.Name,
        Url = UrlOf(i),
        i.Port,
        i.ConnectIp,
        i.MaxStreams,
        i.MaxMbps,
        i.AlertMinutes,
        i.MaintenanceUntil,
        i.Enabled,
        i.Paired,
        i.InviteExpires,
        i.AllowPrivate,
        i.AllowLoopback,
        i.TrustDnsIps,
        IpRules = i.IpRules.Select(r => new { r.Id, r.Value, r.Note, r.Enabled, r.Expires, r.LastSeen }),
        i.ResolvedIps,
        i.LastDnsOk,
        i.LastDnsChange,
        i.DnsError,
        i.Status,
        i.LastError,
        i.LastCheck,
        i.LastContact,
        i.TlsStatus,
        // Geheimnisse bleiben außen vor
        i.TlsExpires,
        i.RemoteMode,
        i.RemoteVersion,
        PairWarning = MultiCompat.Describe(Plugin.Instance?.Version.ToString(), i.RemoteVersion, i.Name).Warning,
        CredentialsBroken = MultiCompat.Describe(Plugin.Instance?.Version.ToString(), i.RemoteVersion, i.Name).CredentialsBroken,
        i.Features,
        i.SecretExpires,
        i.RotatedAt,
        i.Revoked
    };

    /// <summary>Ganzer Modulzustand für die Oberfläche.</summary>
    [HttpGet("Admin/State")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> State()
    {
        // A single snapshot feeds all fields and every instance view, so the response is
        // consistent within itself.
        var d = MultiStore.Read(_paths);
        // DirectIp is the socket address, while ClientIp is the text form from ClientIpResolver.
        // Blocked turns each (address, until) tuple from the limiter into an Ip/until pair,
        // evaluated at the current UTC time.
        return Ok(new
        {
            d.Unreadable,
            d.Enabled,
            d.Mode,
            d.InstanceId,
            d.DisplayName,
            d.OwnUrl,
            d.SyncPort,
            TrustedProxies = TrustedProxyStore.Read(_paths),
            DirectIp = ClientIpResolver.Current(HttpContext).Direct?.ToString(),
            ClientIp = ClientIpResolver.Text(HttpContext),
            d.AdminIps,
            d.DnsMinutes,
            d.DnsStaleHours,
            d.TokenDays,
            d.BlockMinutes,
            d.FailLimit,
            // wem diese Instanz folgt (leer: sie ist die Quelle)
            d.AuthorityId,
            d.LeaseHours,
            // Master und Master-Share versenden als Anbieter: Schwerefall Passwort
            MailReady = MailStore.Read(_paths).Ready,
            LocalFeatures = MultiFeatures.Local(_paths),
            // die Sperrliste
            d.BlockFeatures,
            d.BlockItems,
            d.LiveShareMode,
            d.LiveShareChannels,
            d.DirectoryOptOut,
            d.DirectoryExclude,
            d.DirectoryExcludeShared,
            Source = Source(),
            Instances = d.Instances.Select(i => View(d, i)),
            // aktuell gesperrte Adressen
            Blocked = MultiLimiter.Shared.Blocks(DateTime.UtcNow).Select(b => new { Ip = b.Item1, until = b.Item2 }),
        });
    }

    /// <summary>Einstellungen. Vor dem Anlegen werden die eigenen Adressen geprüft — sonst sperrt der Eintragende sich aus.</summary>
    [HttpPost("Admin/Settings")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> Settings([FromBody] MultiSettingsInput input)
    {
        // A missing mode becomes an empty string and must still appear in MultiData.Modes.
        var mode = input.Mode ?? string.Empty;
        if (!MultiData.Modes.Contains(mode)) return Fail("Unbekannter Betriebsmodus.");

        var name = (input.DisplayName ?? string.Empty).Trim();
        var own = (input.OwnUrl ?? string.Empty).Trim().TrimEnd('/');
        // The 80-character limit matches the one used for instance names in Create, Import and
        // Edit.
        if (name.Length > 80) return Fail("Der Name ist zu lang.");
        // An empty own address passes here. The next check refuses it only when the module is
        // being switched on.
        if (own.Length > 0 && MultiNetwork.ParseUrl(own) == null) return Fail("Die eigene Adresse muss mit https:// beginnen und eine Domain enthalten.");
        // A sync port of 0 skips the range check and is stored as given.
        if (input.SyncPort != 0 && !MultiNetwork.ValidPort(input.SyncPort)) return Fail("Der Sync-Port muss zwischen 1 und 65535 liegen.");

        // Einschalten erst mit Namen und eigener Adresse.
        if (input.Enabled && (name.Length == 0 || own.Length == 0)) return Fail("Zum Einschalten braucht diese Instanz einen Namen und ihre öffentliche Adresse.");

        // Vertrauenswürdige Proxys und Admin-IPs: gültige Adressen/Netze.
        var proxies = (input.TrustedProxies ?? new()).Select(p => p.Trim()).Where(p => p.Length > 0).Distinct().ToList();
        // Proxies and admin entries are trimmed, empty entries are dropped and duplicates are
        // removed before validation.
        var admins = (input.AdminIps ?? new()).Select(p => p.Trim()).Where(p => p.Length > 0).Distinct().ToList();
        // Reports the first invalid entry, looking at proxies before admin addresses.
        var bad = proxies.Concat(admins).FirstOrDefault(p => MultiIpNet.Parse(p) == null);
        if (bad != null) return Fail("Das ist keine gültige Adresse und kein gültiges Netz: " + bad);

        // Allowed ranges are DnsMinutes 5–1440, DnsStaleHours 0–168, TokenDays 1–3650,
        // BlockMinutes 1–1440 and FailLimit 3–1000. LeaseHours is checked further down.
        if (input.DnsMinutes is < 5 or > 1440 || input.DnsStaleHours is < 0 or > 168 || input.TokenDays is < 1 or > 3650 || input.BlockMinutes is < 1 or > 1440 || input.FailLimit is < 3 or > 1000) return Fail("Ein Zahlenwert liegt außerhalb des erlaubten Bereichs.");

        // Sperrliste vor dem Speichern: der Verwalter sperrt sich nicht selbst aus.
        var client = ClientIpResolver.Current(HttpContext);
        // Resolves the caller's address with the proxy list being submitted, not the stored one,
        // so the lockout test reflects the settings as they will be after saving. All proxies
        // already parsed at the check above, so OfType only narrows the type.
        var ip = ClientIpResolver.Resolve(
            client.Direct,
            Request.Headers["X-Forwarded-For"].ToString(),
            Request.Headers["X-Real-IP"].ToString(),
            Request.Headers["Forwarded"].ToString(),
            proxies.Select(MultiIpNet.Parse).OfType<MultiIpNet>().ToList()).Ip;
        // Runs only when an admin list is given, since an empty list skips the test. An unresolved
        // address fails it. The null-forgiving Parse is covered by the earlier validation of every
        // admin entry.
        if (admins.Count > 0 && (ip == null || !admins.Any(a => MultiIpNet.Parse(a)!.Contains(ip))))
        {
            // If no address was resolved, the message shows empty parentheses.
            return Fail("Deine aktuelle Adresse (" + ip + ") wäre nicht freigegeben. Du würdest dich aussperren.");
        }

        // The stored state is needed to compare the old mode and enabled flag and to check the
        // chosen directory source.
        var current = MultiStore.Read(_paths);

        // Mastermodi versenden als Anbieter — ohne eingerichteten E-Mail-Versand kommt nichts an,
        // und zwar genau im Schwerefall mit vergessenem Passwort.
        if ((mode == "master" || mode == "mastershare") && (current.Mode != mode || (input.Enabled && !current.Enabled)))
        {
            // Mail setup is demanded only when the mode changes to master or mastershare, or when
            // the module is being switched on in one of them. An instance that is already enabled
            // as master and saves master again is not checked.
            if (!MailStore.Read(_paths).Ready)
                return Fail("Für „" + (mode == "master" ? "Master" : "Master-Share") + "“ muss zuerst der E-Mail-Versand eingerichtet sein (System → E-Mail): Server und Absenderadresse.");
        }

        // Wem diese Instanz folgt. Master, Master-Share und Backbone folgen keiner.
        var authority = mode == "master" || mode == "mastershare" || mode == "backbone" ? string.Empty : (input.AuthorityId ?? string.Empty).Trim();
        // A directory source must be an entry that is already paired.
        if (authority.Length > 0 && !current.Instances.Exists(i => i.Id == authority && i.Paired)) return Fail("Die gewählte Verzeichnis-Quelle ist keine gekoppelte Instanz.");
        // Slave is the one mode that cannot run without a source.
        if (mode == "slave" && authority.Length == 0) return Fail("Ein Slave braucht eine gekoppelte Instanz als Verzeichnis-Quelle. Koppeln kannst du im Modus Shared.");
        // The contact deadline must be between 1 and 720 hours.
        if (input.LeaseHours is < 1 or > 720) return Fail("Die Frist ohne Kontakt muss zwischen 1 und 720 Stunden liegen.");

        // Proxies are saved to their own store before the main update, and they are also copied
        // into the multi data below.
        TrustedProxyStore.Save(_paths, proxies);
        // The lambda returns a dummy 0 because only the side effect on the data matters here.
        MultiStore.Update(_paths, d =>
        {
            // Wechselt, wem diese Instanz folgt, gilt die Zählung des alten für den neuen nicht.
            if (d.AuthorityId != authority) d.SeenDirectoryVersion = 0;
            d.AuthorityId = authority;
            d.LeaseHours = input.LeaseHours;
            d.Enabled = input.Enabled;
            d.Mode = mode;
            d.DisplayName = name;
            d.OwnUrl = own;
            d.SyncPort = input.SyncPort;
            d.TrustedProxies = proxies;
            d.AdminIps = admins;
            d.DnsMinutes = input.DnsMinutes;
            d.DnsStaleHours = input.DnsStaleHours;
            d.TokenDays = input.TokenDays;
            d.BlockMinutes = input.BlockMinutes;
            d.FailLimit = input.FailLimit;
            return 0;
        });
        // Records whether the module is on and which mode it has.
        Log("settings.changed", "Modul " + (input.Enabled ? "an" : "aus") + ", Modus " + mode);
        return Done();
    }

    /// <summary>Sperrliste: gesperrte Funktionen und Einträge, welche eigenen Sender geteilt werden und die
    /// Teilnahme am Verzeichnis. Ein fehlender Wert lässt den bisherigen stehen.</summary>
    [HttpPost("Admin/Block")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> Block([FromBody] MultiBlockInput input)
    {
        // Each field is replaced only when the input carries it. A null leaves the stored value as
        // it was, while an empty list clears it.
        MultiStore.Update(_paths, d =>
        {
            // Intersect drops names that are not in MultiWishRules.Shareable and removes
            // duplicates, keeping Shareable's order.
            d.BlockFeatures = input.Features == null ? d.BlockFeatures : MultiWishRules.Shareable.Intersect(input.Features).ToList();
            // Library entries go through MultiShareFilter.Clean before they are stored.
            d.BlockItems = input.Libraries == null ? d.BlockItems : MultiShareFilter.Clean(input.Libraries);
            // The share mode and the channel ids are each normalised by MultiLiveTv helpers.
            d.LiveShareMode = input.LiveShareMode == null ? d.LiveShareMode : MultiLiveTv.CleanShareMode(input.LiveShareMode);
            d.LiveShareChannels = input.LiveShareChannels == null ? d.LiveShareChannels : MultiLiveTv.CleanChannelIds(input.LiveShareChannels);
            // The opt-out flag and the shared-exclude flag use ?? because they are nullable values
            // rather than lists.
            d.DirectoryOptOut = input.DirectoryOptOut ?? d.DirectoryOptOut;
            // Ausnehmen lassen sich nur eingetragene Instanzen.
            d.DirectoryExclude = input.DirectoryExclude == null ? d.DirectoryExclude : input.DirectoryExclude.Where(id => d.Instances.Exists(i => i.Id == id)).Distinct().ToList();
            d.DirectoryExcludeShared = input.DirectoryExcludeShared ?? d.DirectoryExcludeShared;
            return 0;
        });
        Log("settings.changed", "Sperrliste");
        return Done();
    }

    // ---------------------------------------------------------------
    // Kopplungscodes
    // ---------------------------------------------------------------

    /// <summary>Ein Kopplungscode: base64 aus den Daten, die die andere Instanz zum Eintragen braucht. Austausch per Hand.</summary>
    private static string MakeCode(MultiData d, string inviteId, string secret)
    {
        // The payload carries this instance's id and name, the invite id, the own URL combined
        // with the sync port, and the secret in plain form. Only the stored copy of the secret is
        // protected.
        var body = JsonSerializer.SerializeToUtf8Bytes(new MultiPairCode
        {
            Id = d.InstanceId,
            Invite = inviteId,
            Name = d.DisplayName,
            Url = MultiNetwork.WithPort(d.OwnUrl, d.SyncPort),
            Secret = secret,
        });
        // The result is the prefix followed by standard base64 of the UTF-8 JSON.
        return CodePrefix + Convert.ToBase64String(body);
    }

    /// <summary>
    /// Returns null for any code that is malformed in shape, encoding, JSON or content, so callers
    /// only need to check for null.
    /// </summary>
    private static MultiPairCode? ReadCode(string? text)
    {
        var raw = (text ?? string.Empty).Trim();
        // Codes longer than 4096 characters, counting the prefix, are refused before any decoding.
        if (!raw.StartsWith(CodePrefix, StringComparison.Ordinal) || raw.Length > 4096) return null;
        try
        {
            // The range slice removes the prefix. A bad base64 body raises FormatException and bad
            // JSON raises JsonException, and both end in null.
            var code = JsonSerializer.Deserialize<MultiPairCode>(Convert.FromBase64String(raw[CodePrefix.Length..]));
            // Id and Invite must be GUIDs in any format that Guid.TryParse accepts, and the secret
            // must be 40 to 100 characters long.
            return code != null && Guid.TryParse(code.Id, out _) && Guid.TryParse(code.Invite, out _) && code.Secret.Length is >= 40 and <= 100 ? code : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { return null; }
    }

    /// <summary>Andere Instanz eintragen und einen Kopplungscode für sie erzeugen.</summary>
    [HttpPost("Admin/Instances")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Create([FromBody] MultiInstanceInput input, CancellationToken token)
    {
        // A code can only be issued once this instance's name and public address are saved and its
        // store could be read, because MakeCode puts both into the code.
        var current = MultiStore.Read(_paths);
        if (current.Unreadable || current.OwnUrl.Length == 0 || current.DisplayName.Length == 0)
        {
            return Fail("Trage zuerst den Namen und die öffentliche Adresse dieser Instanz ein und speichere.");
        }

        var target = MultiNetwork.ParseUrl(input.Url);
        if (target == null) return Fail("Die Adresse muss mit https:// beginnen und eine Domain enthalten.");
        var name = (input.Name ?? string.Empty).Trim();
        if (name.Length is 0 or > 80) return Fail("Bitte gib einen Namen an (höchstens 80 Zeichen).");
        // Only domain plus port counts as a duplicate. For example, example.org:443 and
        // example.org:8443 can both be entered.
        if (current.Instances.Exists(i => i.Domain == target.Value.Domain && i.Port == target.Value.Port)) return Fail("Diese Adresse ist schon eingetragen.");

        // Lokales Geheimnis und Einladungscode — verschlüsselt gespeichert, offen nur ins Popup.
        var now = DateTime.UtcNow;
        // The plain secret leaves this method only inside the returned code. The entry holds the
        // version protected through MultiSecrets.Protect.
        var secret = MultiSecrets.NewToken();
        // The invite id serves as the entry's Id until Peer/Confirm replaces it with the other
        // instance's id.
        var inviteId = MultiStore.NewId();
        // SecretExpires is now plus TokenDays, so with TokenDays 30 it lies 30 days ahead. Status
        // starts as "pairing" and the invite expires after InviteLife.
        var inst = new MultiInstance
        {
            Id = inviteId,
            Name = name,
            Domain = target.Value.Domain,
            Port = target.Value.Port,
            BasePath = target.Value.BasePath,
            AllowPrivate = input.AllowPrivate,
            AllowLoopback = input.AllowLoopback,
            TrustDnsIps = input.TrustDnsIps,
            Secret = MultiSecrets.Protect(_paths, secret),
            SecretExpires = now.AddDays(current.TokenDays),
            InviteExpires = now.Add(InviteLife),
            Status = "pairing",
        };
        // The lambda's return value is unused; only the added entry matters.
        MultiStore.Update(_paths, d =>
        {
            d.Instances.Add(inst);
            return 0;
        });
        // Logs the name and domain of the new entry.
        Log("instance.added", name + " (" + target.Value.Domain + ")");

        // Erkennung läuft gleich an, damit der Eintragende nicht warten muss.
        await MultiService.CheckAsync(_paths, inviteId, _logger, token).ConfigureAwait(false);

        // current was read before the entry was added. It is only used for this instance's own id,
        // name, URL and port, which the addition does not change.
        return Ok(new { ok = true, id = inviteId, code = MakeCode(current, inviteId, secret) });
    }

    /// <summary>Codewort erneuern — für einen zweiten Versuch oder nach einem Tausch. Alter Code wird ungültig.</summary>
    [HttpPost("Admin/Instances/{id}/NewCode")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> NewCode([FromRoute] string id)
    {
        // A new invite id becomes the entry's Id, so a code carrying the old id no longer finds an
        // open invite. The caller must use the returned id from now on.
        var secret = MultiSecrets.NewToken();
        var invite = MultiStore.NewId();
        var now = DateTime.UtcNow;
        // Returns the updated data, or null when no entry has the given id.
        var d = MultiStore.Update(_paths, d =>
        {
            var inst = d.Instances.Find(i => i.Id == id);
            if (inst == null) return null;
            inst.Id = invite;
            // Resetting Paired and Revoked reopens the entry for pairing, which also brings a
            // revoked instance back.
            inst.Paired = false;
            inst.Revoked = false;
            inst.InviteId = string.Empty;
            inst.InviteExpires = now.Add(InviteLife);
            inst.Secret = MultiSecrets.Protect(_paths, secret);
            // Clearing the previous secret leaves no grace window for the old value.
            inst.PreviousSecret = string.Empty;
            inst.PreviousUntil = null;
            inst.SecretExpires = now.AddDays(d.TokenDays);
            inst.Status = "pairing";
            return d;
        });
        if (d == null) return Fail("Diese Instanz gibt es nicht mehr.");
        Log("token.renewed", "Neuer Kopplungscode");
        // d is the data returned by the update, so the code carries the current own name, URL and
        // port.
        return Ok(new { ok = true, id = invite, code = MakeCode(d, invite, secret) });
    }

    /// <summary>Kopplungscode einer anderen Instanz einlösen und die Kopplung bei ihr bestätigen.</summary>
    [HttpPost("Admin/Instances/Import")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Import([FromBody] MultiImportInput input, CancellationToken token)
    {
        // Invalid codes and codes whose URL does not parse get the same message.
        var code = ReadCode(input.Code);
        var target = code == null ? null : MultiNetwork.ParseUrl(code.Url);
        if (code == null || target == null)
        {
            return Fail("Dieser Kopplungscode ist ungültig.");
        }

        var mine = MultiStore.Read(_paths);
        // Importing requires the module to be switched on and a display name to be set.
        if (!mine.Enabled || mine.DisplayName.Length == 0)
        {
            return Fail("Schalte Multi-Jellyfin auf dieser Instanz zuerst ein.");
        }

        // Normalises the GUID to 32 hex digits without hyphens, the form compared with this
        // instance's stored id and used as the entry's Id.
        var codeId = Guid.Parse(code.Id).ToString("N");
        // Redeeming a code on the instance that issued it is refused.
        if (codeId == mine.InstanceId) return Fail("Das ist der Code dieser Instanz. Er muss auf der anderen Instanz eingegeben werden.");

        var now = DateTime.UtcNow;
        var name = (input.Name ?? string.Empty).Trim();
        // The name falls back from the typed name to the name in the code to the domain, taking
        // each only if it is 1–80 characters long. For example, an empty input and a 100-character
        // code name give the domain. InviteId keeps the other side's invite for the confirmation
        // call.
        var inst = new MultiInstance
        {
            Id = codeId,
            Name = name.Length is > 0 and <= 80 ? name : (code.Name.Length is > 0 and <= 80 ? code.Name : target.Value.Domain),
            Domain = target.Value.Domain,
            Port = target.Value.Port,
            BasePath = target.Value.BasePath,
            AllowPrivate = input.AllowPrivate,
            AllowLoopback = input.AllowLoopback,
            Paired = true,
            InviteId = Guid.Parse(code.Invite).ToString("N"),
            Secret = MultiSecrets.Protect(_paths, code.Secret),
            SecretExpires = now.AddDays(mine.TokenDays),
        };

        // Vorhandener Eintrag wird vorerst ersetzt, bei Ablehnung der Gegenseite stellen wir ihn wieder her.
        var previous = MultiStore.Update(_paths, data =>
        {
            // An existing entry with the same remote id is taken out and returned, so it can be
            // put back if the other side refuses.
            var old = data.Instances.Find(i => i.Id == codeId);
            if (old != null) data.Instances.Remove(old);
            data.Instances.Add(inst);
            return old;
        });
        // The entry is stored first with Paired true and then switched to false, both on the local
        // object and in the store, before the reachability check runs.
        inst.Paired = false;
        MultiStore.Update(_paths, data =>
        {
            data.Instances.Find(i => i.Id == codeId)!.Paired = false;
            return 0;
        });

        // Erreichbarkeit prüfen, solange der Eintrag noch nicht als gekoppelt gilt.
        await MultiService.CheckAsync(_paths, codeId, _logger, token).ConfigureAwait(false);

        // Die Gegenseite bestätigt die Einladung mit den Daten dieser Instanz.
        var local = MultiStore.Read(_paths);
        // Read fresh so the entry used for sending includes the check results.
        var imported = local.Instances.Find(i => i.Id == codeId);
        // Sends this instance's id and display name. Confirm on the other side stores that id in
        // place of its invite id.
        var body = JsonSerializer.Serialize(new MultiConfirmInput { InstanceId = local.InstanceId, Name = local.DisplayName });
        var result = await MultiClient.SendAsync(_paths, local, imported, HttpMethod.Post, "/BetterJellyfin/Multi/Peer/Confirm", body, token).ConfigureAwait(false);

        // On failure the imported entry is removed and any earlier entry with the same id is
        // restored, so the store looks as it did before the import.
        if (!result.Ok)
        {
            MultiStore.Update(_paths, data =>
            {
                data.Instances.RemoveAll(i => i.Id == codeId);
                if (previous != null) data.Instances.Add(previous);
                return 0;
            });
            MultiAudit.Add("instance.pair", Source(), "Peer/Confirm", "fehler", result.Error);
            return Fail("Kopplung fehlgeschlagen: " + result.Error);
        }

        // Only after the other side accepted is the entry marked paired and its invite id cleared.
        MultiStore.Update(_paths, data =>
        {
            data.Instances.Find(i => i.Id == codeId).Paired = true;
            data.Instances.Find(i => i.Id == codeId).InviteId = string.Empty;
            return 0;
        });
        Log("instance.paired", imported.Name + " (" + imported.Domain + ")");
        // A second check runs now that the entry counts as paired.
        await MultiService.CheckAsync(_paths, codeId, _logger, token).ConfigureAwait(false);
        return Ok(new { ok = true, id = codeId });
    }

    /// <summary>Eintrag ändern (Name, Port, Aktiv, Ziel-IP).</summary>
    [HttpPost("Admin/Instances/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> Edit([FromRoute] string id, [FromBody] MultiInstanceInput input)
    {
        var name = (input.Name ?? string.Empty).Trim();
        if (name.Length is 0 or > 80) return Fail("Bitte gib einen Namen an (höchstens 80 Zeichen).");
        // A port is optional. If one is given, it must be between 1 and 65535.
        if (input.Port is { } p && !MultiNetwork.ValidPort(p)) return Fail("Der Port muss zwischen 1 und 65535 liegen.");
        DateTime? maintenance = null;
        if (!string.IsNullOrWhiteSpace(input.MaintenanceUntil))
        {
            var now = DateTime.UtcNow;
            // Text without a time zone is read as UTC. The end must lie after now and at most 30
            // days ahead, so with now at noon, a value 31 days later is refused.
            if (!DateTime.TryParse(input.MaintenanceUntil, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var until) || until <= now || until > now.AddDays(30))
            {
                return Fail("Das Ende der Wartung muss in der Zukunft und höchstens 30 Tage entfernt liegen.");
            }
            maintenance = until;
        }

        // A null ConnectIp keeps the stored one and an empty one clears it. Any other value must
        // pass ConnectIpProblem with the submitted private and loopback flags.
        var connect = input.ConnectIp?.Trim();
        if (!string.IsNullOrEmpty(connect) && MultiNetwork.ConnectIpProblem(connect, input.AllowPrivate, input.AllowLoopback) is var problem && problem != null)
        {
            return Fail(problem);
        }

        // The lambda returns an error message, or null on success.
        var error = MultiStore.Update(_paths, d =>
        {
            var inst = d.Instances.Find(i => i.Id == id);
            if (inst == null) return "Diese Instanz gibt es nicht mehr.";
            // The new port may not clash with another entry on the same domain. The entry's own
            // current port is not counted.
            if (input.Port is { } port && d.Instances.Exists(i => i.Id != id && i.Domain == inst.Domain && i.Port == port))
            {
                return "Diese Adresse ist schon eingetragen.";
            }

            inst.Name = name;
            inst.Enabled = input.Enabled;
            inst.AllowPrivate = input.AllowPrivate;
            inst.AllowLoopback = input.AllowLoopback;
            inst.TrustDnsIps = input.TrustDnsIps;
            inst.Port = input.Port ?? inst.Port;
            // Missing numbers keep their stored value. Given numbers are clamped: MaxStreams to
            // 0–100, MaxMbps to 0–100000, and AlertMinutes to 0–10080, which is seven days in
            // minutes.
            inst.MaxStreams = Math.Clamp(input.MaxStreams ?? inst.MaxStreams, 0, 100);
            inst.MaxMbps = Math.Clamp(input.MaxMbps ?? inst.MaxMbps, 0, 100000);
            inst.AlertMinutes = Math.Clamp(input.AlertMinutes ?? inst.AlertMinutes, 0, 10080);
            // Ohne Feld bleibt die Wartung unverändert; ein leerer Wert beendet sie.
            if (input.MaintenanceUntil != null)
            {
                // An empty MaintenanceUntil gives null and sets the status back to "unknown",
                // while a date sets it to "maintenance".
                inst.MaintenanceUntil = maintenance;
                inst.Status = maintenance.HasValue ? "maintenance" : "unknown";
            }
            // Parsing and printing the address stores it in canonical form, so 0:0:0:0:0:0:0:1 is
            // stored as ::1.
            inst.ConnectIp = connect == null ? inst.ConnectIp : connect.Length > 0 ? System.Net.IPAddress.Parse(connect).ToString() : string.Empty;
            return null;
        });
        if (error != null) return Fail(error);
        Log("instance.changed", name + (input.Enabled ? string.Empty : " (deaktiviert)"));
        return Done();
    }

    /// <summary>Instanz endgültig aus der Liste nehmen (Änderung der Gegenseite wird nicht mitgeteilt).</summary>
    [HttpDelete("Admin/Instances/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> Remove([FromRoute] string id)
    {
        // RemoveAll returns the number of entries removed, and 0 means the id was unknown.
        var removed = MultiStore.Update(_paths, d => d.Instances.RemoveAll(i => i.Id == id));
        if (removed == 0) return Fail("Diese Instanz gibt es nicht mehr.");
        // Katalog der Instanz mit löschen.
        MultiCatalogStore.DeleteCatalog(_paths, id);
        // Verwaiste Freigabeverweise entfernen.
        MultiStore.Update(_paths, d =>
        {
            // Grants pointing at the removed instance are dropped from every user and every group.
            d.Users.ForEach(u => u.Grants.RemoveAll(g => g.InstanceId == id));
            d.Groups.ForEach(g => g.Grants.RemoveAll(x => x.InstanceId == id));
            return 0;
        });
        // Only the id is logged, because the entry and its name are already gone.
        Log("instance.removed", id);
        return Done();
    }

    /// <summary>Gegenstelle sofort prüfen und den neuen Stand zurückgeben.</summary>
    [HttpPost("Admin/Instances/{id}/Test")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Test([FromRoute] string id, CancellationToken token)
    {
        // Runs the check first and then reads the store again, so the view shows the fresh status.
        await MultiService.CheckAsync(_paths, id, _logger, token).ConfigureAwait(false);
        var d = MultiStore.Read(_paths);
        var inst = d.Instances.Find(i => i.Id == id);
        return inst == null ? Fail("Diese Instanz gibt es nicht mehr.") : Ok(new { ok = true, instance = View(inst) });
    }

    /// <summary>Token tauschen (alter Wert übergangsweise kurz gültig).</summary>
    [HttpPost("Admin/Instances/{id}/Rotate")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Rotate([FromRoute] string id, CancellationToken token)
    {
        var d = MultiStore.Read(_paths);
        var inst = d.Instances.Find(i => i.Id == id);
        // Unknown entries and unpaired entries get the same refusal.
        if (inst == null || !inst.Paired) return Fail("Nur gekoppelte Instanzen können ihr Token tauschen.");

        var secret = MultiSecrets.NewToken();
        // The new secret goes to the other side first. The local copy changes only after that call
        // succeeds, so a failed call leaves both sides on the old secret.
        var result = await MultiClient.SendAsync(
            _paths, d, inst, HttpMethod.Post, "/BetterJellyfin/Multi/Peer/Rotate",
            JsonSerializer.Serialize(new MultiRotateInput { Secret = secret }), token).ConfigureAwait(false);
        if (!result.Ok)
        {
            MultiAudit.Add("token.rotate", Source(), "Peer/Rotate", "fehler", result.Error);
            return Fail("Token nicht getauscht: " + result.Error);
        }

        Replace(id, secret);
        Log("token.rotated", inst.Name);
        return Done();
    }

    /// <summary>
    /// Used both by Rotate on the sending side and by PeerRotate on the receiving side. The current
    /// protected secret becomes PreviousSecret with a ten-minute limit, the new one is protected
    /// and stored, and its expiry is set to now plus TokenDays. An unknown id changes nothing and
    /// is not reported.
    /// </summary>
    private void Replace(string id, string secret)
    {
        var now = DateTime.UtcNow;
        MultiStore.Update(_paths, data =>
        {
            var inst = data.Instances.Find(i => i.Id == id);
            if (inst != null)
            {
                // The already protected value is moved as it is, without being decrypted.
                inst.PreviousSecret = inst.Secret;
                inst.PreviousUntil = now.Add(OldTokenLife);
                inst.Secret = MultiSecrets.Protect(_paths, secret);
                inst.SecretExpires = now.AddDays(data.TokenDays);
                inst.RotatedAt = now;
            }
            return 0;
        });
    }

    /// <summary>Nutzung sofort beenden (z. B. bei verfälschter Instanz).</summary>
    [HttpPost("Admin/Instances/{id}/Revoke")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> Revoke([FromRoute] string id)
    {
        // Revoking clears the current and previous secrets. Only NewCode resets the flag.
        var name = MultiStore.Update(_paths, d =>
        {
            var inst = d.Instances.Find(i => i.Id == id);
            if (inst == null) return null;
            inst.Revoked = true;
            inst.Secret = string.Empty;
            inst.PreviousSecret = string.Empty;
            inst.PreviousUntil = null;
            inst.Status = "revoked";
            return inst.Name;
        });
        if (name == null) return Fail("Diese Instanz gibt es nicht mehr.");
        Log("token.revoked", name);
        return Done();
    }

    // ---------- IP-Listen ----------

    [HttpPost("Admin/Instances/{id}/Ips")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> AddIp([FromRoute] string id, [FromBody] MultiIpInput input)
    {
        var value = (input.Value ?? string.Empty).Trim();
        // A single IPv4 or IPv6 address or a CIDR network is accepted, checked by
        // MultiIpNet.Parse.
        if (MultiIpNet.Parse(value) == null) return Fail("Bitte gib eine IPv4- oder IPv6-Adresse oder ein CIDR-Netz an.");
        // An optional expiry must lie in the future and is stored converted to UTC.
        if (input.Expires is { } expiry && expiry <= DateTime.UtcNow) return Fail("Das Ablaufdatum liegt in der Vergangenheit.");
        // Notes are trimmed and cut to 200 characters.
        var note = (input.Note ?? string.Empty).Trim();

        var ok = MultiStore.Update(_paths, d =>
        {
            var inst = d.Instances.Find(i => i.Id == id);
            if (inst == null) return false;
            inst.IpRules.Add(new MultiIpRule
            {
                Value = value,
                Note = note.Length > 200 ? note[..200] : note,
                Expires = input.Expires?.ToUniversalTime(),
            });
            return true;
        });
        if (!ok) return Fail("Diese Instanz gibt es nicht mehr.");
        Log("ip.added", value);
        return Done();
    }

    /// <summary>
    /// Flips the rule's Enabled flag and logs its value with "an" or "aus".
    /// </summary>
    [HttpPost("Admin/Instances/{id}/Ips/{ipId}/Toggle")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> ToggleIp([FromRoute] string id, [FromRoute] string ipId)
    {
        // Returns null when either the instance or the rule is missing, so both cases get the same
        // message.
        var name = MultiStore.Update(_paths, d =>
        {
            var rule = d.Instances.Find(i => i.Id == id)?.IpRules.Find(r => r.Id == ipId);
            if (rule == null) return null;
            rule.Enabled = !rule.Enabled;
            return rule.Value + (rule.Enabled ? " an" : " aus");
        });
        if (name == null) return Fail("Diese Freigabe gibt es nicht mehr.");
        Log("ip.changed", name);
        return Done();
    }

    [HttpDelete("Admin/Instances/{id}/Ips/{ipId}")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> RemoveIp([FromRoute] string id, [FromRoute] string ipId)
    {
        // The ?? 0 turns a missing instance into the same result as a missing rule.
        var removed = MultiStore.Update(_paths, d => d.Instances.Find(i => i.Id == id)?.IpRules.RemoveAll(r => r.Id == ipId) ?? 0);
        if (removed == 0) return Fail("Diese Freigabe gibt es nicht mehr.");
        Log("ip.removed", ipId);
        return Done();
    }

    // ---------------------------------------------------------------
    /// <summary>Die jüngsten Protokolleinträge, höchstens 200.</summary>
    [HttpGet("Admin/Audit")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> Audit() => Ok(MultiAudit.Latest(_paths, 200).Select(e => new { At = e.At, Type = e.Type, Source = e.Source, Endpoint = e.Endpoint, Result = e.Result, Reason = e.Reason }).ToList());

    /// <summary>Aktive Sperre einer Adresse aufheben.</summary>
    [HttpPost("Admin/Unblock")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> Unblock([FromBody] MultiUnblockInput input)
    {
        // The limiter reports whether the trimmed address actually had an active block.
        if (!MultiLimiter.Shared.Unblock((input.Ip ?? string.Empty).Trim())) return Fail("Diese Adresse ist nicht gesperrt.");
        Log("ip.unblocked", input.Ip ?? string.Empty);
        return Done();
    }

    // ---------------------------------------------------------------
    // Endpunkte der anderen Instanz (Paarprotokoll)
    // ---------------------------------------------------------------

    private string? Peer() => HttpContext.Items["bj.multi.peer"] as string;

    /// <summary>Hallo — Antwort an eine bekannte Gegenstelle.</summary>
    [HttpGet("Peer/Hello")]
    [AllowAnonymous]
    public ActionResult<object> Hello()
    {
        // Peer endpoints rely on the sender id in HttpContext.Items under "bj.multi.peer" and
        // answer 403 without it. The matching entry may be null and is passed to
        // MultiFeatures.Hello as it is.
        var sender = Peer();
        if (sender == null) return StatusCode(403);
        var d = MultiStore.Read(_paths);
        var inst = d.Instances.Find(i => i.Id == sender);
        return Ok(MultiFeatures.Hello(_paths, d, inst));
    }

    /// <summary>Bestätigen, dass die gegenseitige Eintragung steht; waren beide Seiten ungekoppelt, entsteht der Kontakt hier.</summary>
    [HttpPost("Peer/Confirm")]
    [AllowAnonymous]
    public ActionResult<object> Confirm([FromBody] MultiConfirmInput input)
    {
        // Here the peer marker is matched against entry ids, so it holds the invite id under which
        // the pending entry was created.
        var invite = Peer();
        if (invite == null) return StatusCode(403);
        // The sender's id must be a GUID, and it is normalised to the 32-digit form used for
        // stored ids.
        if (!Guid.TryParse(input.InstanceId, out var remote)) return BadRequest();
        var remoteId = remote.ToString("N");

        var name = MultiStore.Update(_paths, d =>
        {
            // Refuses an id equal to this instance's own id or one that is already entered, which
            // ends in 409.
            if (remoteId == d.InstanceId || d.Instances.Exists(i => i.Id == remoteId)) return null;

            // Nur offene Einladungen werden eingelöst — gekoppelte Einträge bleiben unangetastet.
            var pending = d.Instances.Find(i => i.Id == invite);
            // The entry must exist and still be unpaired. Paired entries or a missing entry also
            // give 409.
            if (pending is not { Paired: false }) return null;
            // From here on the entry is found under the remote instance id instead of the invite
            // id.
            pending.Id = remoteId;
            pending.Paired = true;
            pending.InviteExpires = null;
            pending.Status = "unknown";
            return pending.Name;
        });
        if (name == null) return Conflict();

        MultiAudit.Add("instance.paired", Source(), "Peer/Confirm", "ok", name);
        // Answers with this instance's hello data, built without a specific entry.
        return Ok(MultiFeatures.Hello(_paths, MultiStore.Read(_paths), null));
    }

    /// <summary>Neues Secret: neuen Wert übernehmen, alten übergangsweise ebenfalls akzeptieren.</summary>
    [HttpPost("Peer/Rotate")]
    [AllowAnonymous]
    public ActionResult<object> PeerRotate([FromBody] MultiRotateInput input)
    {
        var sender = Peer();
        if (sender == null) return StatusCode(403);
        // Uses the same 40–100 character rule as pairing codes, and any other length gives 400.
        if (input.Secret is not { Length: >= 40 and <= 100 }) return BadRequest();
        // Stores the secret on the calling instance's entry, keeping its old secret valid for the
        // grace period.
        Replace(sender, input.Secret);
        MultiAudit.Add("token.rotated", Source(), "Peer/Rotate", "ok", sender);
        return Done();
    }
}
