using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Wünsche zwischen gekoppelten Instanzen, die eingehende Seite: ein Wunsch kommt an
/// (Peer/Wish), sein Stand wird erfragt (Peer/WishStatus), Nachrichten und Notizen kommen herüber
/// (Peer/WishMessage), und die Gegenstelle sieht ihre Wünsche hier (Peer/Wishes).</summary>
[ApiController]
[Route("BetterJellyfin/Multi")]
public class MultiWishController(IApplicationPaths paths) : ControllerBase
{
    /// <summary>Der geprüfte Absender; ein Backbone nimmt keine Wünsche an.</summary>
    private MultiInstance? Asker(MultiData d)
        => d.Mode != "backbone" && HttpContext.Items["bj.multi.peer"] is string id
            && d.Instances.Find(i => i.Id == id) is { Paired: true, Enabled: true, Revoked: false } i ? i : null;

    private static string? Cut(string? text, int max)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim() is var t && t.Length > max ? t[..max] : text.Trim();

    [HttpPost("Peer/Wish")]
    [AllowAnonymous]
    public ActionResult<object> Wish([FromBody] MultiWishForward forward)
    {
        var d = MultiStore.Read(paths);
        // Nur wer die Wunschliste freigegeben bekam, darf Wünsche schicken; ohne eingestellte Arten gelten alle.
        if (Asker(d) is not { } peer
            || !MultiWishRules.Offered(MultiFeatures.Local(paths), peer, d.BlockFeatures).Contains(MultiWishRules.Wishlist)
            || (peer.WishKinds.Count > 0 && !MultiWishRules.KindAllowed(peer, forward.Type)))
        {
            return StatusCode(403);
        }

        var wish = MultiWishRules.Accept(forward, peer, WishlistStore.OptionsOf(WishlistStore.Read(paths)));
        if (wish == null)
        {
            return BadRequest();
        }

        // Ein wiederholter Versand desselben Wunsches legt nichts doppelt an.
        var status = WishlistStore.Update(paths, data =>
        {
            if (data.Items.Exists(w => w.OriginInstance == peer.Id && w.OriginWishId == wish.OriginWishId))
            {
                return 200;
            }

            if (data.Items.Count(w => w.OriginInstance == peer.Id && w.Status is "open" or "progress") >= MultiWishRules.MaxOpenPerSender)
            {
                return 429;
            }

            data.Nextid++;
            wish.Id = $"w{data.Nextid}";
            data.Items.Add(wish);
            return 200;
        });
        MultiAudit.Add("wish.received", peer.Domain, "Peer/Wish", status == 200 ? "ok" : "blockiert", wish.Title);
        return status == 200 ? new { ok = true } : StatusCode(status);
    }

    [HttpPost("Peer/WishStatus")]
    [AllowAnonymous]
    public ActionResult<object> Status([FromBody] MultiWishStatusRequest request)
    {
        if (Asker(MultiStore.Read(paths)) is not { } peer)
        {
            return StatusCode(403);
        }

        return WishlistStore.Read(paths).Items
            .Where(w => w.OriginInstance == peer.Id && w.OriginWishId != null && request.Ids.Contains(w.OriginWishId))
            .Select(w => new MultiWishStatus { Id = w.OriginWishId!, Status = w.Status, Reply = w.Reply })
            .ToList();
    }

    /// <summary>Eine Nachricht oder die geänderte Notiz; der Wunsch heißt so, wie er dort hieß, wo er entstand.</summary>
    [HttpPost("Peer/WishMessage")]
    [AllowAnonymous]
    public ActionResult<object> Message([FromBody] MultiWishMessageForward message)
    {
        if (Asker(MultiStore.Read(paths)) is not { } peer)
        {
            return StatusCode(403);
        }

        var found = WishlistStore.Update(paths, data =>
        {
            var wish = data.Items.Find(w => (w.OriginInstance == peer.Id && w.OriginWishId == message.Id) || (w.TargetInstance == peer.Id && w.Id == message.Id));
            if (wish == null)
            {
                return false;
            }

            if (message.NoteChanged)
            {
                wish.Note = Cut(message.Note, 500);
            }

            if (message.MessageId != null && Cut(message.Text, 2000) is { } text && !wish.Messages.Exists(m => m.Id == message.MessageId))
            {
                if (wish.Messages.Count >= 100)
                {
                    wish.Messages.RemoveAt(0);
                }

                wish.Messages.Add(new WishMessage { Id = message.MessageId, Author = Cut(message.Author, 80) ?? "Unbekannt", FromAdmin = message.FromAdmin, Text = text, At = message.At ?? DateTime.UtcNow, Origin = peer.Id });
            }

            wish.Updated = DateTime.UtcNow;
            return true;
        });
        return found ? new { ok = true } : NotFound();
    }

    /// <summary>Die Wünsche, die von der Gegenstelle hier angekommen sind.</summary>
    [HttpGet("Peer/Wishes")]
    [AllowAnonymous]
    public ActionResult<object> Wishes()
    {
        if (Asker(MultiStore.Read(paths)) is not { } peer)
        {
            return StatusCode(403);
        }

        return WishlistStore.Read(paths).Items.Where(w => w.OriginInstance == peer.Id)
            .Select(w => new MultiWishRow { Type = w.Type is "Album" or "Artist" ? "Music" : w.Type, Title = w.Title, Year = w.Year, UserName = w.UserName, Status = w.Status })
            .ToList();
    }
}
