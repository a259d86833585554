/*
 * Relays mirrored media and live TV from connected instances to the requesting client, refusing
 * any request without a valid signed token and, for media, without a running ticket. For media,
 * HandleAsync runs every admission check, holds a ticket lease, and calls Serve. Serve tries the
 * entry's sources in latency order and relays the first usable upstream answer through Forward.
 * Forward and Pump move the body through a bounded Pipe whose size depends on how many pumps are
 * running, pacing each write by the per-instance bandwidth throttle. The live handlers accept only
 * loopback callers, and TestAsync measures one sample download per call.
 */
using System.Diagnostics;
using System.IO.Pipelines;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Leitet gespiegelte Medien und Live-TV von verbundenen Instanzen weiter.
/// Ohne laufende Freigabe antwortet der Stream 403.
/// </summary>
public sealed partial class MultiStreamService
{
    /// <summary>
    /// Upstream path prefix: Serve and MeasureAsync append a source item id to it.
    /// </summary>
    public const string MediaPath = "/BetterJellyfin/Multi/Peer/Media/";
    /// <summary>
    /// Requests allowed per minute for each client IP, counted under the key "stream|" plus the
    /// address.
    /// </summary>
    private const int PerMinute = 1200;
    /// <summary>
    /// Counts concurrent streams per instance against its MaxStreams. Media streams use the entry's
    /// media key and live streams use "live:" plus the token.
    /// </summary>
    private readonly MultiStreamSlots _slots = new();
    /// <summary>
    /// Shared by every forward of this service and keyed by instance id, so all streams from one
    /// instance draw on the same bandwidth budget.
    /// </summary>
    private readonly MultiStreamThrottle _throttle = new();
    private readonly MediaBrowser.Common.Configuration.IApplicationPaths _paths;
    private readonly Microsoft.Extensions.Logging.ILogger<MultiStreamService> _logger;
    /// <summary>
    /// Guards _index and _indexVersion together, so a reader never sees a new index paired with an
    /// old version.
    /// </summary>
    private readonly object _indexGate = new();

    public MultiStreamService(
        MediaBrowser.Common.Configuration.IApplicationPaths paths,
        Microsoft.Extensions.Logging.ILogger<MultiStreamService> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    private int _indexVersion = -1;

    /// <summary>
    /// Maps each entry's own media key and each of its pin keys to the entry.
    /// </summary>
    private Dictionary<string, MultiMirrorEntry>? _index;

    /// <summary>
    /// Rebuilds the index only when the catalog state version differs from the one it was built
    /// from. On duplicate keys the first occurrence wins: if entry A has key "a" and pin "p", and a
    /// later entry B has key "p", then "p" resolves to A. An unknown key returns null.
    /// </summary>
    private MultiMirrorEntry? Find(string mediaKey)
    {
        lock (_indexGate)
        {
            var version = MultiCatalogStore.StateVersion;
            if (_index is null || _indexVersion != version)
            {
                var state = MultiCatalogStore.ReadState(_paths);
                _index = state.Entries
                    .SelectMany(e => e.Pins.Select(p => (p.MediaKey, e)).Prepend((e.MediaKey, e)))
                    .GroupBy(e => e.Item1, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.First().e, StringComparer.Ordinal);
                _indexVersion = version;
            }

            return _index.GetValueOrDefault(mediaKey);
        }
    }

    /// <summary>
    /// Sets the status and a fixed text body, but writes no body for HEAD requests.
    /// </summary>
    private static async Task Reply(HttpContext context, int status)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/plain; charset=utf-8";
        if (!HttpMethods.IsHead(context.Request.Method))
        {
            await context.Response.WriteAsync("Nicht verfügbar", CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Checks run cheapest first: method, plugin state, IP block, rate limit, token signature,
    /// catalog lookup, then running ticket. A missing address is refused with 403 before any
    /// limiter or audit call. Bad signatures count toward the IP's failure limit only when the
    /// caller marks the address as reliable.
    /// </summary>
    public async Task HandleAsync(HttpContext context, MultiData data, string token, IPAddress? ip, bool reliable)
    {
        var request = context.Request;
        if (!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method))
        {
            await Reply(context, 405).ConfigureAwait(false);
            return;
        }

        var now = DateTime.UtcNow;
        if (data.Unreadable || !data.Enabled || data.StreamKey.Length == 0)
        {
            await Reply(context, 404).ConfigureAwait(false);
            return;
        }

        var ipKey = ip?.ToString() ?? "?";
        if (ip is null || MultiLimiter.Shared.IsBlocked(ipKey, now))
        {
            await Reply(context, 403).ConfigureAwait(false);
            return;
        }

        // Every request from the address counts here, including requests that later fail the
        // signature check.
        if (!MultiLimiter.Shared.Allow("stream|" + ipKey, PerMinute, now))
        {
            await Reply(context, 429).ConfigureAwait(false);
            return;
        }

        var secret = MultiSecrets.Unprotect(_paths, data.StreamKey);
        var mediaKey = secret is null ? null : MultiStreamToken.Check(secret, token);
        if (mediaKey is null)
        {
            if (reliable)
            {
                MultiLimiter.Shared.Failure(ipKey, now, data.FailLimit, data.BlockMinutes);
            }

            MultiAudit.Add("stream.denied", ipKey, "Stream", "blockiert", "Signatur ungültig");
            await Reply(context, 404).ConfigureAwait(false);
            return;
        }

        var entry = Find(mediaKey);
        if (entry is null)
        {
            await Reply(context, 404).ConfigureAwait(false);
            return;
        }

        if (!MultiStreamTickets.Shared.Valid(mediaKey, now))
        {
            // Eine gültige Signatur für ein Medium ohne laufende Freigabe.
            MultiAudit.Add("stream.denied", ipKey, "Stream", "blockiert", "Keine laufende Freigabe");
            await Reply(context, 403).ConfigureAwait(false);
            return;
        }

        // A range the token helper rejects is dropped rather than refused, so the upstream gets no
        // Range header and sends the whole file.
        var range = request.Headers.Range.ToString();
        if (range.Length > 0 && !MultiStreamToken.ValidRange(range))
        {
            range = string.Empty;
        }

        var method = HttpMethods.IsHead(request.Method) ? HttpMethod.Head : HttpMethod.Get;

        // The lease token follows RequestAborted and is released in the finally block, even when
        // Serve throws.
        var lease = MultiStreamTickets.Shared.Open(mediaKey, context.RequestAborted);
        try
        {
            await Serve(context, data, entry, mediaKey, ipKey, method, range, lease.Token).ConfigureAwait(false);
        }
        finally
        {
            MultiStreamTickets.Shared.Close(mediaKey, lease);
        }
    }

    /// <summary>
    /// The path remainder must be exactly "instanceId/signedImageId", and the signature uses a
    /// secret derived from the stream key and the instance id. The upstream answer must succeed, be
    /// an image type other than SVG, and not declare a length above MaxImageBytes. A missing
    /// Content-Length counts as 0 here, so the size is checked again while reading.
    /// </summary>
    public async Task HandleLiveImageAsync(HttpContext context, MultiData data, string rest)
    {
        var parts = rest.Split('/');
        var remote = context.Connection.RemoteIpAddress;
        if (remote is null || !IPAddress.IsLoopback(remote) || parts.Length != 2
            || !HttpMethods.IsGet(context.Request.Method) || data.Unreadable || !data.Enabled
            || data.Mode == "backbone")
        {
            await Reply(context, 404).ConfigureAwait(false);
            return;
        }

        var instance = data.Instances.Find(i => i.Id == parts[0]);
        var usable = instance is not null && instance.ImportLiveTv && instance.Paired
            && instance.Enabled && !instance.Revoked;
        var secret = usable ? MultiSecrets.Unprotect(_paths, data.StreamKey) : null;
        var imageId = instance is null || secret is null
            ? null
            : MultiStreamToken.Check(MultiLiveTv.ImageSecret(secret, instance.Id), parts[1]);
        if (instance is null || !usable || imageId is null)
        {
            await Reply(context, 404).ConfigureAwait(false);
            return;
        }

        using var upstream = await MultiClient.OpenStreamAsync(
            _paths, data, instance, HttpMethod.Get, "/BetterJellyfin/Multi/Peer/LiveImage/" + imageId,
            string.Empty, context.RequestAborted).ConfigureAwait(false);
        var mimeType = upstream?.Content.Headers.ContentType?.MediaType ?? string.Empty;
        if (upstream is null || !upstream.IsSuccessStatusCode
            || !mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
            || mimeType.Contains("svg", StringComparison.OrdinalIgnoreCase)
            || (upstream.Content.Headers.ContentLength ?? 0) > MultiLiveTv.MaxImageBytes)
        {
            await Reply(context, 404).ConfigureAwait(false);
            return;
        }

        // The whole image is buffered before anything is written, so going over the limit can
        // still end in a clean 404 and the final Content-Length is known.
        using var buffer = new MemoryStream();
        await using (var from = await upstream.Content.ReadAsStreamAsync(context.RequestAborted).ConfigureAwait(false))
        {
            var chunk = new byte[81920];
            int read;
            while ((read = await from.ReadAsync(chunk, context.RequestAborted).ConfigureAwait(false)) > 0)
            {
                buffer.Write(chunk, 0, read);
                if (buffer.Length > MultiLiveTv.MaxImageBytes)
                {
                    await Reply(context, 404).ConfigureAwait(false);
                    return;
                }
            }
        }

        context.Response.StatusCode = 200;
        context.Response.ContentType = mimeType;
        context.Response.ContentLength = buffer.Length;
        // Lets the client keep the image privately for one day (86400 seconds).
        context.Response.Headers.CacheControl = "private, max-age=86400";
        // GetBuffer can return an array longer than the data, so only the first Length bytes are
        // sent.
        await context.Response.Body.WriteAsync(buffer.GetBuffer().AsMemory(0, (int)buffer.Length), context.RequestAborted)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same loopback, path-shape and signature checks as the image handler, but with the
    /// live-stream secret. There is no method check: HEAD is forwarded as HEAD and any other method
    /// as GET.
    /// </summary>
    public async Task HandleLiveAsync(HttpContext context, MultiData data, string rest)
    {
        var parts = rest.Split('/');
        var remote = context.Connection.RemoteIpAddress;
        if (remote is null || !IPAddress.IsLoopback(remote) || parts.Length != 2
            || data.Unreadable || !data.Enabled || data.Mode == "backbone")
        {
            await Reply(context, 404).ConfigureAwait(false);
            return;
        }

        var instance = data.Instances.Find(i => i.Id == parts[0]);
        var usable = instance is not null && instance.ImportLiveTv && instance.Paired
            && instance.Enabled && !instance.Revoked;
        var secret = usable ? MultiSecrets.Unprotect(_paths, data.StreamKey) : null;
        var token = instance is null || secret is null
            ? null
            : MultiStreamToken.Check(MultiLiveTv.Secret(secret, instance.Id), parts[1]);
        if (instance is null || !usable || token is null)
        {
            await Reply(context, 404).ConfigureAwait(false);
            return;
        }

        // Channels whose derived token is in the instance's ignore list are answered as if they
        // did not exist.
        if (instance.ImportIgnore.Contains(MultiLiveTv.Token(token)))
        {
            await Reply(context, 404).ConfigureAwait(false);
            return;
        }

        var slot = "live:" + token;
        // When the instance is at its MaxStreams, the caller gets 503 and no upstream request is
        // made.
        if (!_slots.TryEnter(instance.Id, slot, instance.MaxStreams))
        {
            await Reply(context, 503).ConfigureAwait(false);
            return;
        }

        try
        {
            var method = HttpMethods.IsHead(context.Request.Method) ? HttpMethod.Head : HttpMethod.Get;
            using var upstream = await MultiClient.OpenStreamAsync(
                _paths, data, instance, method, "/BetterJellyfin/Multi/Peer/LiveStream/" + token,
                string.Empty, context.RequestAborted).ConfigureAwait(false);
            if (upstream is null || !Usable((int)upstream.StatusCode))
            {
                await Reply(context, 502).ConfigureAwait(false);
                return;
            }

            await Forward(context, upstream, instance, context.RequestAborted).ConfigureAwait(false);
        }
        finally
        {
            _slots.Leave(instance.Id, slot);
        }
    }

    /// <summary>
    /// Sources come ordered by MultiLatency, with the pin for this media key passed in. Invalid
    /// item ids and instances that are not importing, paired, enabled and unrevoked are skipped. A
    /// refused slot marks the result as busy, and a failed upstream answer is reported to
    /// MultiLatency before the next source is tried. The first usable answer is forwarded and ends
    /// the method.
    /// </summary>
    private async Task Serve(
        HttpContext context,
        MultiData data,
        MultiMirrorEntry entry,
        string mediaKey,
        string ipKey,
        HttpMethod method,
        string range,
        CancellationToken token)
    {
        var busy = false;
        foreach (var source in MultiLatency.Order(entry.Sources, entry.PinnedTo(mediaKey)))
        {
            if (!MultiStreamToken.ValidItemId(source.ItemId))
            {
                continue;
            }

            var instance = data.Instances.Find(i => i.Id == source.Instance);
            if (instance is null || !instance.Import || !instance.Paired || !instance.Enabled || instance.Revoked)
            {
                continue;
            }

            // The slot key is the entry's main media key, not the pin key, so all pins of one
            // entry share a single slot per instance.
            if (!_slots.TryEnter(instance.Id, entry.MediaKey, instance.MaxStreams))
            {
                busy = true;
                continue;
            }

            try
            {
            // Latency is measured up to the upstream response headers, not the full body.
            var started = Stopwatch.GetTimestamp();
            using var upstream = await MultiClient.OpenStreamAsync(
                _paths,
                data,
                instance,
                method,
                MediaPath + source.ItemId,
                range,
                token,
                Viewer(context, mediaKey)).ConfigureAwait(false);

            if (upstream is null || !Usable((int)upstream.StatusCode))
            {
                MultiLatency.Failed(instance.Id);
                continue;
            }

            MultiLatency.Record(
                instance.Id, Stopwatch.GetElapsedTime(started).TotalMilliseconds);

            // Nur der Anlauf zählt.
            if (range.Length == 0 || range.StartsWith("bytes=0-", StringComparison.Ordinal))
            {
                MultiAudit.Add("stream.start", ipKey, "Stream", "ok", entry.Title);
            }

            await Forward(context, upstream, instance, token).ConfigureAwait(false);
            return;
            }
            finally
            {
                // The slot is released after each attempt, including a failed upstream that
                // continues the loop, so a source never holds more than one slot.
                _slots.Leave(instance.Id, entry.MediaKey);
            }
        }

        // If any source was busy the result is 503 and "stream.limit", otherwise 502 and
        // "stream.failed". An entry with no usable source at all also ends here with 502.
        MultiAudit.Add(busy ? "stream.limit" : "stream.failed", ipKey, "Stream", "fehler", entry.Title);
        await Reply(context, busy ? 503 : 502).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns no headers when the media key has no ticket holder. Otherwise it sends the holder's
    /// id as 32 hex digits and the URL-escaped user name, which is empty when the user manager or
    /// the user cannot be found.
    /// </summary>
    private static Dictionary<string, string>? Viewer(
        HttpContext context,
        string mediaKey)
    {
        if (MultiStreamTickets.Shared.Holder(mediaKey) is not { } holder)
        {
            return null;
        }

        var svc = context.RequestServices.GetService(typeof(MediaBrowser.Controller.Library.IUserManager))
            as MediaBrowser.Controller.Library.IUserManager;
        var name = svc?.GetUserById(holder)?.Username ?? string.Empty;
        return new Dictionary<string, string>
        {
            ["X-BJ-User"] = holder.ToString("N"),
            // Rohtext könnte CR LF enthalten.
            ["X-BJ-User-Name"] = Uri.EscapeDataString(name),
        };
    }

    /// <summary>
    /// 416 is passed through so the client sees that its range cannot be satisfied instead of a
    /// generic 502.
    /// </summary>
    private static bool Usable(int status)
    {
        return status is 200 or 206 or 416;
    }

    /// <summary>
    /// Splits the 192 MiB total across running pumps and clamps the result to 4–32 MiB per pump.
    /// One to six pumps each get 32 MiB, ten get 20132659 bytes each, and a hundred get 4 MiB each.
    /// </summary>
    public static int ReadAheadFor(int running)
    {
        return Math.Clamp(ReadAheadTotal / Math.Max(1, running), 4194304, ReadAhead);
    }

    /// <summary>
    /// Counts Pump calls in progress across every instance of the service. Each pump reads it once
    /// at start, so its read-ahead never changes afterwards.
    /// </summary>
    private static int _pumps;

    public const int ReadAhead = 33554432;

    public const int ReadAheadTotal = 201326592;

    /// <summary>
    /// A background Fill task copies the source into a Pipe, which pauses the filler once readAhead
    /// unread bytes are waiting and resumes it at half that. The caller's loop paces each segment,
    /// then writes it to the destination.
    /// </summary>
    public static async Task Pump(Stream from, Stream to, Func<int, CancellationToken, Task> pace, CancellationToken token)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        var readAhead = ReadAheadFor(Interlocked.Increment(ref _pumps));
        var pipe = new Pipe(new PipeOptions(
            pauseWriterThreshold: readAhead,
            resumeWriterThreshold: readAhead / 2,
            minimumSegmentSize: 256 * 1024,
            useSynchronizationContext: false));
        // Started without awaiting so reading from upstream and writing to the client overlap.
        var filling = Fill();

        async Task Fill()
        {
            try
            {
                while (true)
                {
                    var memory = pipe.Writer.GetMemory(256 * 1024);
                    var got = await from.ReadAsync(memory, stop.Token).ConfigureAwait(false);
                    if (got == 0)
                    {
                        break;
                    }

                    pipe.Writer.Advance(got);
                    var flush = await pipe.Writer.FlushAsync(stop.Token).ConfigureAwait(false);
                    // A completed flush means the reader side is finished, so reading more would
                    // be pointless.
                    if (flush.IsCompleted)
                    {
                        break;
                    }
                }

                await pipe.Writer.CompleteAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The exception is handed to the pipe, so the reader's next ReadAsync rethrows it
                // and ends Pump with the same error.
                await pipe.Writer.CompleteAsync(ex).ConfigureAwait(false);
            }
        }

        try
        {
            while (true)
            {
                var result = await pipe.Reader.ReadAsync(stop.Token).ConfigureAwait(false);
                foreach (var part in result.Buffer)
                {
                    await pace(part.Length, stop.Token).ConfigureAwait(false);
                    await to.WriteAsync(part, stop.Token).ConfigureAwait(false);
                }

                // Marks every examined byte as consumed, since all segments were written.
                pipe.Reader.AdvanceTo(result.Buffer.End);
                if (result.IsCompleted)
                {
                    break;
                }
            }
        }
        finally
        {
            // The order matters: cancel unblocks the filler's pending read or flush, completing
            // the reader makes any further flush report completion, and only then can the filler
            // be awaited without hanging.
            Interlocked.Decrement(ref _pumps);
            // Flussabbruch, Gegenseite zu — der Füller endet nicht von selbst.
            await stop.CancelAsync().ConfigureAwait(false);
            await pipe.Reader.CompleteAsync().ConfigureAwait(false);
            await filling.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Asks the throttle how long these bytes must wait under the instance's MaxMbps, and delays
    /// only when that wait is positive. The delay ends early on cancellation.
    /// </summary>
    private Task Pace(MultiInstance inst, int bytes, CancellationToken token)
    {
        var delay = _throttle.Reserve(inst.Id, bytes, inst.MaxMbps, DateTime.UtcNow);
        return delay <= TimeSpan.Zero ? Task.CompletedTask : Task.Delay(delay, token);
    }

    /// <summary>
    /// One measurement at a time for the whole process. WaitAsync(0) returns at once, so a second
    /// caller gets a message instead of waiting.
    /// </summary>
    private static readonly SemaphoreSlim TestGate = new(1, 1);

    /// <summary>
    /// Measures with the first mirrored source of this instance that has a valid item id, and
    /// reports failure if none exists.
    /// </summary>
    public async Task<object> TestAsync(MultiData data, MultiInstance inst, CancellationToken token)
    {
        var entry = MultiCatalogStore.ReadState(_paths).Entries
            .SelectMany(e => e.Sources)
            .FirstOrDefault(s => s.Instance == inst.Id && MultiStreamToken.ValidItemId(s.ItemId));
        if (entry is null)
        {
            return new { ok = false, msg = "Von dieser Instanz ist noch kein Medium gespiegelt. Schalte unter „Medien“ das Spiegeln ein." };
        }

        if (!await TestGate.WaitAsync(0, token).ConfigureAwait(false))
        {
            return new { ok = false, msg = "Es läuft schon eine Messung. Bitte kurz warten." };
        }

        try
        {
            return await MeasureAsync(data, inst, entry.ItemId, token).ConfigureAwait(false);
        }
        finally
        {
            TestGate.Release();
        }
    }

    /// <summary>Misst eine Probe von höchstens 8 MiB eines gespiegelten Titels der Instanz: Wartezeit bis zur
    /// ersten Antwort und Durchsatz.</summary>
    private async Task<object> MeasureAsync(MultiData data, MultiInstance inst, string itemId, CancellationToken token)
    {
        // 8 MiB, requested as "bytes=0-8388607".
        const int Sample = 8 * 1024 * 1024;
        var started = Stopwatch.GetTimestamp();
        using var upstream = await MultiClient.OpenStreamAsync(
            _paths, data, inst, HttpMethod.Get, MediaPath + itemId, "bytes=0-" + (Sample - 1), token).ConfigureAwait(false);
        if (upstream is null || !Usable((int)upstream.StatusCode))
        {
            return new { ok = false, msg = "Die Gegenseite liefert das Medium nicht." };
        }

        // Time until the upstream response headers arrived.
        var firstByte = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        long bytes = 0;
        await using (var from = await upstream.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
        {
            var chunk = new byte[81920];
            int read;
            // Stops once at least Sample bytes arrived, so a server that ignores the range can
            // push the count up to one chunk past 8 MiB.
            while (bytes < Sample && (read = await from.ReadAsync(chunk, token).ConfigureAwait(false)) > 0)
            {
                bytes += read;
            }
        }

        // The elapsed time includes the wait for the first byte and is floored at 1 ms to avoid
        // division by zero. Example: 8388608 bytes in 2 s gives 67108864 bits / 2 / 1e6 = 33.6
        // Mbps.
        var seconds = Math.Max(Stopwatch.GetElapsedTime(started).TotalSeconds, 0.001);
        return new { ok = true, ms = (int)firstByte, bytes, mbps = Math.Round(bytes * 8 / seconds / 1_000_000, 1) };
    }

    /// <summary>
    /// Copies the upstream status and the listed headers, looking first in the response headers and
    /// then in the content headers. A HEAD request ends after the headers. A cancelled, broken or
    /// failed copy is logged at debug level and the connection is aborted, so a partly sent body
    /// does not end like a complete one.
    /// </summary>
    private async Task Forward(HttpContext context, HttpResponseMessage upstream, MultiInstance inst, CancellationToken token)
    {
        context.Response.StatusCode = (int)upstream.StatusCode;
        foreach (var name in CopiedHeaders)
        {
            if (upstream.Headers.TryGetValues(name, out var values) || upstream.Content.Headers.TryGetValues(name, out values))
            {
                context.Response.Headers[name] = values.ToArray();
            }
        }

        if (HttpMethods.IsHead(context.Request.Method))
        {
            return;
        }

        try
        {
            await using var source = await upstream.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            await Pump(source, context.Response.Body, (bytes, t) => Pace(inst, bytes, t), token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or HttpRequestException)
        {
            _logger.LogDebug(ex, "Better-Jellyfin: Stream beendet");
            context.Abort();
        }
    }

    /// <summary>
    /// Only these headers reach the client; every other upstream header is dropped.
    /// </summary>
    private static readonly string[] CopiedHeaders =
    [
        "Content-Type", "Content-Length", "Content-Range", "Accept-Ranges",
        "Last-Modified", "ETag",
    ];
}
