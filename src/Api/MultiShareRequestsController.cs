using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api
{
    /// <summary>
    /// Die Anfragen zwischen gekoppelten Jellyfin-Servern. Eine Instanz bittet die andere
    /// um einen Bereich oder eine Funktion; der Administrator der anderen Instanz nimmt die
    /// Anfrage an oder lehnt sie ab. Was die Gegenstelle anfragen darf, kommt in der Antwort
    /// von GET /BetterJellyfin/Multi/Peer/ShareOptions.
    /// </summary>
    [ApiController]
    [Route("BetterJellyfin/Multi")]
    public partial class MultiShareRequestsController : ControllerBase
    {
        private const string PeerPath = "/BetterJellyfin/Multi/Peer/ShareRequests";

        private const string OptionsPath = "/BetterJellyfin/Multi/Peer/ShareOptions";

        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        private readonly IApplicationPaths _paths;

        private readonly ILibraryManager _library;

        private readonly MultiLiveTvService _live;

        /// <summary>
        /// Initialisiert eine neue Instanz der <see cref="MultiShareRequestsController"/>.
        /// </summary>
        /// <param name="paths">Der Ablageort der Konfiguration.</param>
        /// <param name="library">Die Mediathek mit den Bereichen dieser Instanz.</param>
        /// <param name="live">Der Dienst, der die TV-Gegenstelle neu liest.</param>
        public MultiShareRequestsController(IApplicationPaths paths, ILibraryManager library, MultiLiveTvService live)
        {
            _paths = paths;
            _library = library;
            _live = live;
        }

        // Von welchem Server die Anfrage kommt, steht in den Items des Requests. Ein nicht
        // gekoppelter, gesperrter oder abgeschalteter Server gilt wie einer, der keine
        // Anfragen stellen darf.
        private MultiInstance Asker(MultiData d)
        {
            // The sender id is set in HttpContext.Items before this runs; these endpoints are
            // AllowAnonymous, so this lookup is the only check on who may ask.
            if (HttpContext.Items["bj.multi.peer"] is string sender)
            {
                var peer = d.Instances.Find(i => i.Id == sender);
                if (peer != null && peer.Paired && !peer.Revoked && peer.Enabled && peer.AllowRequests)
                {
                    return peer;
                }
            }

            return null;
        }

        private static object Row(MultiShareRequest r) => new
        {
            id = r.Id,
            kind = r.Kind,
            title = r.Title,
            note = r.Note,
            at = r.At,
            status = r.Status,
            decidedAt = r.DecidedAt
        };

        /// <summary>
        /// Was die Gegenstelle anfragen darf: die Bereiche und Funktionen dieser Instanz,
        /// die ihr noch nicht freigegeben und nicht gesperrt sind.
        /// </summary>
        [HttpGet("Peer/ShareOptions")]
        [AllowAnonymous]
        public ActionResult PeerOptions()
        {
            var d = MultiStore.Read(_paths);
            var peer = Asker(d);
            if (peer == null)
            {
                return StatusCode(403);
            }

            // Options is computed fresh for each call, so it reflects grants and blocks at the
            // moment of asking.
            return Content(JsonSerializer.Serialize(Options(peer), Json), "application/json");
        }

        /// <summary>Die Anfragen, die die andere Instanz hier gestellt hat, mit ihrem Stand.</summary>
        [HttpGet("Peer/ShareRequests")]
        [AllowAnonymous]
        public ActionResult PeerList()
        {
            var d = MultiStore.Read(_paths);
            var peer = Asker(d);
            if (peer == null)
            {
                return StatusCode(403);
            }

            return Content(JsonSerializer.Serialize(peer.ShareRequests.Select(Row), Json), "application/json");
        }

        /// <summary>Eine Anfrage nach einem der angebotenen Bereiche oder einer Funktion.</summary>
        [HttpPost("Peer/ShareRequests")]
        [AllowAnonymous]
        public ActionResult PeerAsk([FromBody] MultiShareAskInput input)
        {
            var d = MultiStore.Read(_paths);
            var peer = Asker(d);
            if (peer == null)
            {
                return StatusCode(403);
            }

            // Nur was in der Liste der Optionen steht, ist anfragbar.
            var option = Options(peer).Find(o => o.Kind == input.Kind && string.Equals(o.Target, input.Target ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            if (option == null)
            {
                return BadRequest();
            }

            // The request is added inside the store update against a freshly read copy, because
            // the peer found above belongs to a snapshot that may already be stale; a false result
            // means the peer vanished or MultiShareRequests.Add refused it, and it is answered
            // with 429 below.
            var added = MultiStore.Update(_paths, e =>
            {
                var x = e.Instances.Find(i => i.Id == peer.Id);
                return x != null && MultiShareRequests.Add(x, option.Kind, option.Target, option.Title, input.Note, DateTime.UtcNow);
            });
            // The audit entry is written whether or not the request was added, so blocked attempts
            // are recorded too.
            MultiAudit.Add("share.requested", peer.Domain, "Peer/ShareRequests", added ? "ok" : "blockiert", $"{option.Kind} {option.Target}");
            if (!added)
            {
                return StatusCode(429);
            }

            return Ok(new { ok = true });
        }

        /// <summary>Der Stand mit den Anfragen, die noch warten.</summary>
        [HttpGet("Admin/ShareRequests")]
        [Authorize(Policy = "RequiresElevation")]
        public async Task<ActionResult<object>> State(CancellationToken token)
        {
            var d = MultiStore.Read(_paths);
            var rows = new List<object>();
            // Only paired, enabled and non-revoked peers are queried; the others would be refused
            // by their own Asker check anyway.
            foreach (var peer in d.Instances.Where(i => i.Paired && i.Enabled && !i.Revoked))
            {
                // Each peer gets its own ten-second limit linked to the caller's token, so one
                // slow server cannot use up the time of the others, and cancelling the request
                // still stops the loop.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(TimeSpan.FromSeconds(10));

                var options = await MultiClient.SendAsync(_paths, d, peer, HttpMethod.Get, OptionsPath, null, timeout.Token).ConfigureAwait(false);

                // Die Anfragen, die diese Instanz dort gestellt hat.
                var theirs = options.Ok
                    ? await MultiClient.SendAsync(_paths, d, peer, HttpMethod.Get, PeerPath, null, timeout.Token).ConfigureAwait(false)
                    : options;
                rows.Add(new
                {
                    instanceId = peer.Id,
                    name = peer.Name,
                    ok = options.Ok && theirs.Ok,
                    options = options.Ok ? Parse(options.Body) : null,
                    requests = theirs.Ok ? Parse(theirs.Body) : null
                });
            }

            // Incoming requests are listed for every paired instance, including disabled or
            // revoked ones, so pending requests from them can still be decided.
            var incoming = d.Instances
                .Where(i => i.Paired)
                .SelectMany(i => i.ShareRequests.Where(r => r.Status == "pending").Select(r => new
                {
                    instanceId = i.Id,
                    instanceName = i.Name,
                    id = r.Id,
                    title = r.Title,
                    note = r.Note,
                    at = r.At
                }));

            return Ok(new
            {
                incoming,
                shareOut = d.Instances.Where(i => i.Paired).Select(i => new { instanceId = i.Id, name = i.Name, allowRequests = i.AllowRequests }),
                peers = rows
            });
        }

        /// <summary>
        /// A body that is not valid JSON gives null instead of an exception, so one faulty peer
        /// does not break the whole state response.
        /// </summary>
        private static JsonElement? Parse(string body)
        {
            try
            {
                return JsonSerializer.Deserialize<JsonElement>(body);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>Die Anfrage an die andere Instanz schicken.</summary>
        [HttpPost("Admin/ShareRequests/Send/{id}")]
        [Authorize(Policy = "RequiresElevation")]
        public async Task<ActionResult<object>> Send([FromRoute] string id, [FromBody] MultiShareAskInput input, CancellationToken token)
        {
            var d = MultiStore.Read(_paths);
            // Unlike Asker, this does not check Enabled or AllowRequests: those flags govern what
            // the other side may ask here, not what this instance may send.
            var peer = d.Instances.Find(i => i.Id == id && i.Paired && !i.Revoked);
            if (peer == null)
            {
                // Errors are returned as 200 with ok false, so the admin page reads one response
                // shape.
                return Ok(new { ok = false, error = "Diese Instanz gibt es nicht oder sie ist nicht gekoppelt." });
            }

            // The admin's input is forwarded unchanged; the other side matches kind and target
            // against its own options and rejects anything else.
            var r = await MultiClient.SendAsync(_paths, d, peer, HttpMethod.Post, PeerPath, JsonSerializer.Serialize(input, Json), token).ConfigureAwait(false);
            if (!r.Ok)
            {
                // Status 429 is what PeerAsk on the other side returns when the request was not
                // added.
                return Ok(new { ok = false, error = r.Status == 429 ? "Dort warten schon zu viele offene Anfragen." : "Die andere Instanz hat die Anfrage nicht angenommen." });
            }

            return Ok(new { ok = true });
        }

        /// <summary>Eine Anfrage annehmen oder ablehnen.</summary>
        [HttpPost("Admin/ShareRequests/Decide/{instance}/{id}")]
        [Authorize(Policy = "RequiresElevation")]
        public async Task<ActionResult<object>> Decide([FromRoute] string instance, [FromRoute] string id, [FromBody] MultiShareDecideInput input, CancellationToken token)
        {
            // The library folders are read before the store update so the lambda stays short;
            // approving checks the requested target against these ids.
            var known = _library.GetVirtualFolders().Select(f => f.ItemId).ToList();
            // The update returns an error text or null; null means the decision was stored.
            var error = MultiStore.Update(_paths, e =>
            {
                var peer = e.Instances.Find(i => i.Id == instance && i.Paired);
                return peer == null ? "Diese Instanz gibt es nicht oder sie ist nicht gekoppelt." : MultiShareRequests.Decide(peer, id, input.Approve, known, DateTime.UtcNow);
            });
            MultiAudit.Add(input.Approve ? "share.approved" : "share.rejected", "admin", "Admin/ShareRequests", error == null ? "ok" : "fehler", $"{instance} {id}");
            if (error != null)
            {
                return Ok(new { ok = false, error });
            }

            // Die TV-Gegenstelle erst neu lesen, wenn die Entscheidung gespeichert ist.
            await _live.SyncAsync(token).ConfigureAwait(false);
            return Ok(new { ok = true });
        }

        /// <summary>Anfragen der anderen Instanz an diese hier zulassen oder sperren.</summary>
        [HttpPost("Admin/ShareRequests/Allow/{id}")]
        [Authorize(Policy = "RequiresElevation")]
        public ActionResult<object> Allow([FromRoute] string id, [FromBody] MultiShareAllowInput input)
        {
            // Only the flag of a paired instance is changed; AllowRequests is one of the
            // conditions Asker checks.
            if (!MultiStore.Update(_paths, d =>
            {
                var peer = d.Instances.Find(i => i.Id == id && i.Paired);
                if (peer == null)
                {
                    return false;
                }

                peer.AllowRequests = input.Allow;
                return true;
            }))
            {
                return Ok(new { ok = false, error = "Diese Instanz gibt es nicht oder sie ist nicht gekoppelt." });
            }

            return Ok(new { ok = true });
        }
    }
}
