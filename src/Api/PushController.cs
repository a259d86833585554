/*
 * Manages the notification targets that PushStore keeps. Each change reads the whole list, edits
 * it in memory and writes it back. Answers go through View, which never returns tokens and hides
 * the URL for every kind except ntfy and gotify. Save checks the kind, the URL scheme and the
 * limit of 20 targets, and then builds a test request through PushCenter.Build without sending it.
 * Test sends a real message and stores the result with Mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Ziele für Systembenachrichtigungen.</summary>
[ApiController]
[Route("BetterJellyfin/Push")]
[Authorize(Policy = "RequiresElevation")]
public class PushController : ControllerBase
{
    private readonly IApplicationPaths _paths;
    public PushController(IApplicationPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// Keeps only the scheme and host, and marks any longer path with "/…". A root path "/" adds
    /// nothing. A value that cannot be parsed becomes "gespeichert", and an empty value stays
    /// empty.
    /// </summary>
    private static string Hint(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return url.Length > 0 ? "gespeichert" : string.Empty;
        return u.Scheme + "://" + u.Host + (u.AbsolutePath.Length > 1 ? "/…" : string.Empty);
    }

    /// <summary>
    /// The client only learns whether a URL or token is set. The actual token is never returned.
    /// </summary>
    private static object View(Services.PushChannel c) => new
    {
        id = c.Id, kind = c.Kind, name = c.Name, enabled = c.Enabled,
        url       = c.Kind is "ntfy" or "gotify" ? c.Url : Hint(c.Url),
        hasUrl   = c.Url.Length > 0,
        hasToken = c.Token.Length > 0,
        chatId = c.ChatId, events = c.Events, lastSent = c.LastSent, lastError = c.LastError,
    };

    /// <summary>Listet die gespeicherten Ziele (Adressen verdeckt) mit den wählbaren Diensten und Ereignissen.</summary>
    [HttpGet]
    public ActionResult<object> List()
        => new { targets = Services.PushStore.Read(_paths).Select(View), kinds = Services.PushCenter.Kinds, events = Services.PushCenter.Events };

    /// <summary>Legt ein Ziel an oder ändert es.</summary>
    [HttpPost]
    public ActionResult<object> Save([FromBody] PushChannelBody body)
    {
        // The kind must equal one of PushCenter.Kinds exactly; the comparison is case-sensitive.
        var kind = Array.Exists(Services.PushCenter.Kinds, k => k == body.Kind) ? body.Kind : null;
        if (kind == null) return BadRequest("Unbekannter Dienst");

        var urlIn = (body.Url ?? string.Empty).Trim();
        // Masked values sent back from View end in "/…" or equal "gespeichert". Both mean the
        // stored URL stays unchanged.
        var keep  = urlIn.EndsWith("/…", StringComparison.Ordinal) || urlIn == "gespeichert";
        // An empty URL is allowed and clears the stored one. Anything else must be an absolute
        // http or https address.
        if (urlIn.Length > 0 && !keep
            && (!Uri.TryCreate(urlIn, UriKind.Absolute, out var check)
                || (check.Scheme != Uri.UriSchemeHttps && check.Scheme != Uri.UriSchemeHttp)))
            return BadRequest("Die Adresse muss mit https:// oder http:// beginnen");

        var list = Services.PushStore.Read(_paths);
        // A missing id, and also an id that is not found, creates a new target.
        var channel = body.Id is { Length: > 0 } ? list.Find(x => x.Id == body.Id) : null;
        if (channel == null)
        {
            // The limit of 20 is checked only when a target is added, never when one is edited.
            if (list.Count >= 20) return BadRequest("Höchstens 20 Ziele");
            channel = new Services.PushChannel();
            list.Add(channel);
        }

        channel.Kind    = kind;
        // The name is trimmed and cut to 60 characters, and it falls back to the kind when it is
        // blank.
        channel.Name    = (body.Name ?? string.Empty).Trim() is { Length: > 0 } n ? n[..Math.Min(n.Length, 60)] : kind;
        channel.Enabled = body.Enabled;
        if (!keep) channel.Url = urlIn;
        // ClearToken wins over a token sent in the same request. A blank token keeps the stored
        // one.
        if (body.ClearToken) channel.Token = string.Empty;
        else if (!string.IsNullOrWhiteSpace(body.Token)) channel.Token = body.Token.Trim();
        channel.ChatId  = (body.ChatId ?? string.Empty).Trim();
        // Unknown event keys are dropped and duplicates are removed, while the first order is
        // kept.
        channel.Events  = (body.Events ?? new List<string>())
            .Where(e => Services.PushCenter.Events.Any(x => x.Key == e)).Distinct().ToList();

        // Testanfrage bauen, ohne sie zu senden – prüft ganz ohne Netz die nötigen Angaben.
        using (var probe = Services.PushCenter.Build(channel, "test", "t", "t"))
        {
            // A null probe means required fields are missing. This returns before Write, so
            // nothing is saved.
            if (probe == null)
            {
                var why = kind == "telegram" ? "Telegram braucht Bot-Token und Chat-Id"
                        : kind == "gotify"   ? "Gotify braucht die Server-Adresse und ein App-Token"
                        : "Bitte die Adresse angeben";
                return BadRequest(why);
            }
        }

        // The whole list is written at once, so both a new target and edits are stored here.
        Services.PushStore.Write(_paths, list);
        return View(channel);
    }

    /// <summary>Entfernt ein Ziel.</summary>
    [HttpDelete("{id}")]
    public ActionResult Delete([FromRoute] string id)
    {
        var list = Services.PushStore.Read(_paths);
        // An unknown id removes nothing, but the list is still written and 204 is returned.
        list.RemoveAll(c => c.Id == id);
        Services.PushStore.Write(_paths, list);
        return NoContent();
    }

    /// <summary>Schickt eine Testnachricht an dieses Ziel.</summary>
    [HttpPost("{id}/Test")]
    public async Task<ActionResult<object>> Test([FromRoute] string id, CancellationToken token)
    {
        var channel = Services.PushStore.Read(_paths).Find(c => c.Id == id);
        if (channel == null) return NotFound();
        // SendAsync returns null on success, and otherwise the error text.
        var error = await Services.PushCenter.SendAsync(channel, "test", "✅ Better-Jellyfin", "Testnachricht – die Benachrichtigungen kommen an.", token).ConfigureAwait(false);
        // The result is stored on the target, so List can show it later.
        Services.PushStore.Mark(_paths, channel.Id, error);
        return Ok(new { ok = error == null, message = error ?? "Gesendet. Schau nach, ob sie angekommen ist." });
    }
}

/// <summary>Inhalt zum Anlegen/Ändern eines Ziels.</summary>
public class PushChannelBody
{
    /// <summary>Kennung – leer legt ein neues Ziel an.</summary>
    public string? Id { get; set; }
    /// <summary>Art des Dienstes, etwa telegram, ntfy oder gotify.</summary>
    public string? Kind { get; set; }
    /// <summary>Anzeigename.</summary>
    public string? Name { get; set; }
    /// <summary>Adresse des Dienstes; «…» oder «gespeichert» lässt sie unverändert.</summary>
    public string? Url { get; set; }
    /// <summary>Bot-Token (Telegram) bzw. App-Token (Gotify).</summary>
    public string? Token { get; set; }
    /// <summary>Löscht das gespeicherte Token.</summary>
    public bool ClearToken { get; set; }
    /// <summary>Chat-Kennung (Telegram).</summary>
    public string? ChatId { get; set; }
    /// <summary>Gewählte Ereignisse.</summary>
    public List<string>? Events { get; set; }
    /// <summary>Ziel ist aktiv.</summary>
    public bool Enabled { get; set; } = true;
}
