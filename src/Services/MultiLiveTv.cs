using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Live-TV ueber Instanz-Grenzen: Senderfreigabe, Senderliste als M3U mit
/// signierten Stream-Links und Programmfuehrer als XMLTV fuer den Austausch
/// zwischen Instanzen.
/// </summary>
public static class MultiLiveTv
{
    /// <summary>
    /// Clean and CleanChannelIds apply this cap after removing duplicates, so the first 5000
    /// distinct channels in input order survive.
    /// </summary>
    public const int MaxChannels = 5000;
    public const string ReasonHeader = "X-BJ-Reason";
    /// <summary>
    /// Playlist builds stream links under this prefix, and SourceOfPath expects the same prefix
    /// when it parses a request path.
    /// </summary>
    public const string LocalPath = "/BetterJellyfin/Multi/LiveStream/";
    public const string PeerStreamPath = "/BetterJellyfin/Multi/Peer/LiveStream/";
    public const string PeerGuidePath = "/BetterJellyfin/Multi/Peer/LiveGuide";

    /// <summary>
    /// CleanShareMode turns any value other than ShareOnly or ShareExcept, null included, into
    /// ShareAll.
    /// </summary>
    public const string ShareAll = "all";
    public const string ShareOnly = "only";
    public const string ShareExcept = "except";
    public const string LocalImagePath = "/BetterJellyfin/Multi/LiveImage/";
    public const string PeerImagePath = "/BetterJellyfin/Multi/Peer/LiveImage/";
    // Bilder kommen von externen Servern, der Browser der anderen Instanz
    // wuerde bei externen URLs nachfragen oder Mixed-Content zeigen.
    // Deshalb: der Besitzer holt sie heim, seine Instanz liefert sie
    // ueber einen zielgerichteten, signierten Link aus.
    public const string ImageScheme = "bjimg://";
    public const int MaxImageBytes = 6 * 1024 * 1024;
    public const int GuideDays = 4;
    public const int MaxGuidePrograms = 80_000;
    public const long MaxGuideBytes = 64L * 1024 * 1024;
    // Jellyfins eigene Rubriken, damit der Mobil-Client seine aufklappbaren
    // Filme/Sport/Nachrichten/Kinder-Ordner aus dem Austausch fuellt.
    public const string CategoryMovie = "Movie";
    public const string CategorySports = "Sports";
    public const string CategoryNews = "News";
    public const string CategoryKids = "Kids";

    public static readonly TimeSpan LiveIdle = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Erklaerung, warum an diesem Server kein Sender ankam. Ohne den Grund
    /// steht der Zuschauer bei "0 Kanaele" vor einem Raetsel; der Besitzer
    /// muss sofort sehen, ob er Freigabe, Sender oder Teilen angehen soll.
    /// </summary>
    public static string EmptyText(string reason, string name, int received)
    {
        // The known reason codes each get a fixed message. A null or unknown reason falls to the
        // last arm, which uses received to tell "channels arrived but are all hidden here" apart
        // from "the other side sent nothing".
        return reason switch
        {
            "off" => name + " gibt sein Live-TV für diese Instanz nicht frei. Auf " + name +
                     " unter Instanzen bei dieser Instanz „Meine Live-TV-Sender freigeben“ einschalten.",
            "ownonly" => name + " läuft mit einer älteren Version, in der „Nur eigene Medien " +
                         "teilen“ Live-TV ausschließt. " + name + " auf 1.6.0.17 oder neuer aktualisieren, " +
                         "oder dort unter Sperrliste „Nur eigene Medien teilen“ ausschalten.",
            "none" => name + " hat keine eigenen Sender eingerichtet.",
            "foreign" => name + " hat nur Sender von anderen Instanzen, die werden nicht weitergereicht.",
            "excluded" => "Alle Sender von " + name + " sind dort von der Freigabe ausgenommen.",
            _ => received > 0
                ? "Alle Sender von " + name + " sind hier ausgeblendet."
                : name + " meldet keine Sender. Prüfe dort, ob Live-TV für diese Instanz freigegeben " +
                  "ist und ob Sender eingerichtet sind (ab Version 1.6.0.6 auf " + name +
                  " steht hier der genaue Grund).",
        };
    }

    // Schluessel eines Senders in der Liste der ausgeblendeten Eintraege.
    public static string Token(string channelId)
    {
        // Visible builds the same key when it checks exclusions, so hidden channels must be stored
        // in this form; channel id "ab…" is stored as "c:ab…".
        return "c:" + channelId;
    }

    public static string Secret(string streamKey, string instance)
    {
        // The "|live|" marker differs from the "|liveimg|" in ImageSecret, so a stream and an
        // image get different secret strings from the same key and instance.
        return streamKey + "|live|" + instance;
    }

    public static List<MultiLiveChannel> Visible(
        IEnumerable<MultiLiveChannel> channels,
        IEnumerable<string> excluded)
    {
        // Matching is ordinal, so an exclusion only hides a channel whose id has exactly the same
        // case.
        var skip = excluded.ToHashSet(StringComparer.Ordinal);
        return channels.Where(c => !skip.Contains(Token(c.Id))).ToList();
    }

    public static List<MultiLiveChannel> Clean(IEnumerable<MultiLiveChannel> channels)
    {
        // A null list counts as empty. Null channels, ids that fail ValidItemId or are not exactly
        // 32 characters, and blank names are dropped. For duplicate ids the first occurrence is
        // kept, and input order is preserved.
        return (channels ?? Array.Empty<MultiLiveChannel>())
            .Where(c => c != null && MultiStreamToken.ValidItemId(c.Id ?? string.Empty)
                && c.Id!.Length == 32 && !string.IsNullOrWhiteSpace(c.Name))
            .GroupBy(c => c.Id, StringComparer.Ordinal)
            .Select(g => g.First())
            .Take(MaxChannels)
            .ToList();
    }

    /// <summary>
    /// Control characters and double quotes are removed because the result is placed inside quoted
    /// M3U attributes. The value is trimmed first, then cut to max, so "  News\n" becomes "News".
    /// </summary>
    private static string Plain(string text, int max)
    {
        var chars = (text ?? string.Empty)
            .Where(c => !char.IsControl(c) && c != '"')
            .ToArray();
        var value = new string(chars).Trim();
        return value.Length <= max ? value : value[..max];
    }

    // Liefert weiter, was die Quelle schickt. Kommt nichts, wird kurz
    // gewartet und erneut gelesen; nach idle ohne Daten endet die Pumpe.
    public static async Task<long> PumpAsync(
        Stream from,
        Stream to,
        TimeSpan idle,
        CancellationToken token,
        int waitMs = 60)
    {
        // One buffer is reused for every read, so each chunk is written out before the next read
        // overwrites it.
        var buffer = new byte[94 * 1024];
        var total = 0L;
        // Measures the time since data last arrived and is restarted on every non-empty read.
        var quiet = Stopwatch.StartNew();
        while (!token.IsCancellationRequested)
        {
            // A read of zero is treated as "no data yet" rather than end of stream. The loop only
            // ends through the idle limit or cancellation.
            var read = await from.ReadAsync(buffer, token).ConfigureAwait(false);
            if (read > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                // Flushing after every chunk hands data to the receiver right away instead of
                // waiting for a full buffer.
                await to.FlushAsync(token).ConfigureAwait(false);
                total += read;
                quiet.Restart();
            }
            else
            {
                // With idle at 20 seconds and waitMs at 60, about 333 empty polls in a row end the
                // pump.
                if (quiet.Elapsed >= idle)
                {
                    break;
                }

                // If the token is cancelled during this wait, Task.Delay throws instead of letting
                // the loop end, so the caller sees an exception rather than the byte count.
                await Task.Delay(waitMs, token).ConfigureAwait(false);
            }
        }

        // The count of bytes written to the target, summed over all chunks.
        return total;
    }

    public static string CleanShareMode(string mode)
    {
        return mode == ShareOnly || mode == ShareExcept ? mode : ShareAll;
    }

    /// <summary>
    /// Filtert einen Sender-Satz nach dem gewaehlten Freigabemodus. chosen
    /// ist die Liste der Sender-IDs, die ausgewaehlt wurden; der Modus
    /// entscheidet, ob sie ein Whitelist (nur diese) oder Blacklist (diese
    /// ausnehmen) ist.
    /// </summary>
    public static List<MultiLiveChannel> ByShareMode(
        IEnumerable<MultiLiveChannel> channels,
        string mode,
        IEnumerable<string> chosen)
    {
        // A null chosen list counts as empty. Under ShareOnly that yields no channels; under
        // ShareExcept it yields all of them.
        var pick = (chosen ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);
        return CleanShareMode(mode) switch
        {
            ShareOnly => channels.Where(c => pick.Contains(c.Id)).ToList(),
            ShareExcept => channels.Where(c => !pick.Contains(c.Id)).ToList(),
            _ => channels.ToList(),
        };
    }

    public static List<string> CleanChannelIds(IEnumerable<string> ids)
    {
        // Applies the same id rules as Clean to a bare id list. The first copy of each id is kept,
        // and the comparison is ordinal, so ids differing only in case both remain.
        return (ids ?? Array.Empty<string>())
            .Where(i => i != null && i.Length == 32 && MultiStreamToken.ValidItemId(i))
            .Distinct(StringComparer.Ordinal)
            .Take(MaxChannels)
            .ToList();
    }

    // Aus /BetterJellyfin/Multi/LiveStream/<instanz>/<token>. holen, welche
    // Instanz abfragt und welches Token sie zieht.
    public static (string Instance, string Token)? SourceOfPath(string path)
    {
        // Expects two 32-digit hex groups followed by a dot, such as a file extension. The match
        // may sit anywhere in the path, and IgnoreCase accepts upper-case digits.
        var match = Regex.Match(
            path ?? string.Empty,
            "/BetterJellyfin/Multi/LiveStream/([0-9a-f]{32})/([0-9a-f]{32})\\.",
            RegexOptions.IgnoreCase);
        // Both parts are lower-cased, so "AB12…" and "ab12…" yield the same instance and token.
        return match.Success
            ? (match.Groups[1].Value.ToLowerInvariant(), match.Groups[2].Value.ToLowerInvariant())
            : null;
    }

    public static string ImageSecret(string streamKey, string instance)
    {
        return streamKey + "|liveimg|" + instance;
    }

    public static string ImageUrl(string baseUrl, string instance, string secret, string id)
    {
        // The link is the base URL, the image path, the instance, a slash and a token built from
        // the image secret and the channel id.
        return baseUrl + LocalImagePath + instance + "/" + MultiStreamToken.Build(secret, id);
    }

    public static string LocalizeImages(string xml, string baseUrl, string instance, string secret)
    {
        // The pattern has no IgnoreCase, so only placeholders written with lower-case hex digits
        // are rewritten; anything else stays as it is.
        return Regex.Replace(
            xml,
            "bjimg://([0-9a-f]{32})",
            m => ImageUrl(baseUrl, instance, secret, m.Groups[1].Value));
    }

    /// <summary>Die Bildkennungen (bjimg://…) eines Programms, jede einmal.</summary>
    public static List<string> ImageIds(string xml)
    {
        // Lists each referenced image id once, in order of first appearance.
        return Regex.Matches(xml, "bjimg://([0-9a-f]{32})").Select(m => m.Groups[1].Value)
            .Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>Die Dateiendung eines Bildtyps; SVG und Unbekanntes ergeben null.</summary>
    public static string? ImageExtension(string? mimeType)
    {
        // The MIME type is lower-cased first, so "IMAGE/PNG" also yields ".png"; "image/jpg" is
        // accepted as an alias for JPEG.
        return (mimeType ?? string.Empty).ToLowerInvariant() switch
        {
            "image/jpeg" or "image/jpg" => ".jpg",
            "image/png" => ".png",
            "image/webp" => ".webp",
            "image/gif" => ".gif",
            _ => null,
        };
    }

    /// <summary>Wie oben, aber abgelegte Bilder zeigen auf ihre Datei hier.</summary>
    public static string LocalizeImages(string xml, string baseUrl, string instance, string secret, IReadOnlyDictionary<string, string> stored)
    {
        // Ids found in stored are replaced by their file name, escaped with SecurityElement.Escape
        // because the result lands inside XML. Any other id falls back to the signed link from
        // ImageUrl.
        return Regex.Replace(
            xml,
            "bjimg://([0-9a-f]{32})",
            m => stored.TryGetValue(m.Groups[1].Value, out var file)
                ? System.Security.SecurityElement.Escape(file)
                : ImageUrl(baseUrl, instance, secret, m.Groups[1].Value));
    }

    private static string SafeImage(string image)
    {
        var value = (image ?? string.Empty).Trim();
        if (value.StartsWith(ImageScheme, StringComparison.Ordinal))
        {
            return value.Length == ImageScheme.Length + 32
                && MultiStreamToken.ValidItemId(value[ImageScheme.Length..])
                ? value
                : string.Empty;
        }

        return value.Length <= 600
            && Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? uri.AbsoluteUri
            : string.Empty;
    }

    private static string XmlTime(DateTime utc)
    {
        // Yields 14 digits plus " +0000", the XMLTV time form. ToUniversalTime treats Unspecified
        // values as local time.
        return utc.ToUniversalTime().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + " +0000";
    }

    /// <summary>
    /// Newline and tab are kept, and all other control characters, every surrogate code unit and
    /// U+FFFE/U+FFFF are dropped, since XmlWriter rejects those as XML characters. Characters
    /// outside the Basic Multilingual Plane therefore disappear. The value is trimmed before it is
    /// cut to max.
    /// </summary>
    private static string XmlText(string text, int max)
    {
        var value = new string((text ?? string.Empty)
            .Where(c => c == '\n' || c == '\t' || (!char.IsControl(c)
                && !char.IsSurrogate(c) && c != '\uFFFE' && c != '\uFFFF'))
            .ToArray()).Trim();
        return value.Length <= max ? value : value[..max];
    }

    // StringWriter meldet UTF-16; damit die XML-Deklaration UTF-8 nennt,
    // meldet dieser Writer UTF-8.
    private sealed class Utf8Writer : StringWriter
    {
        public Utf8Writer(StringBuilder target) : base(target, CultureInfo.InvariantCulture)
        {
        }

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }

    public static string GuideXml(
        IEnumerable<MultiLiveChannel> channels,
        IEnumerable<MultiLiveProgram> programs)
    {
        var output = new StringBuilder();
        // When XmlWriter writes to a TextWriter, the XML declaration takes its encoding from that
        // writer, which is why Utf8Writer is used.
        var settings = new System.Xml.XmlWriterSettings
        {
            OmitXmlDeclaration = false,
            Indent = false,
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
        };
        using var textWriter = new Utf8Writer(output);
        // The inner using disposes the XmlWriter before output is read, so every buffered element
        // is flushed into the StringBuilder.
        using (var x = System.Xml.XmlWriter.Create(textWriter, settings))
        {
            x.WriteStartDocument();
            x.WriteStartElement("tv");
            x.WriteAttributeString("generator-info-name", "Better-Jellyfin");
            // Holds the channel ids already written. Duplicate channels are skipped, and later
            // every programme for an id not in this set is dropped.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var channel in channels)
            {
                if (!names.Add(channel.Id))
                {
                    continue;
                }

                x.WriteStartElement("channel");
                x.WriteAttributeString("id", channel.Id);
                x.WriteElementString("display-name", XmlText(channel.Name, 120));
                // The channel number becomes a second display-name element after the name.
                if (channel.Number.Length > 0)
                {
                    x.WriteElementString("display-name", XmlText(channel.Number, 20));
                }

                if (channel.Logo)
                {
                    x.WriteStartElement("icon");
                    // A placeholder rather than a URL; LocalizeImages turns it into a link or a
                    // stored file for the receiving instance.
                    x.WriteAttributeString("src", ImageScheme + channel.Id);
                    x.WriteEndElement();
                }

                x.WriteEndElement();
            }

            foreach (var item in programs)
            {
                // A programme is skipped if its channel is unknown, its end is not after its
                // start, or its title is empty after cleaning.
                if (!names.Contains(item.Channel) || item.End <= item.Start
                    || XmlText(item.Title, 300).Length == 0)
                {
                    continue;
                }

                x.WriteStartElement("programme");
                x.WriteAttributeString("start", XmlTime(item.Start));
                x.WriteAttributeString("stop", XmlTime(item.End));
                x.WriteAttributeString("channel", item.Channel);
                x.WriteElementString("title", XmlText(item.Title, 300));
                var episode = XmlText(item.Episode, 300);
                if (episode.Length > 0)
                {
                    x.WriteElementString("sub-title", episode);
                }

                var overview = XmlText(item.Overview, 4000);
                if (overview.Length > 0)
                {
                    x.WriteElementString("desc", overview);
                }

                // Only years 1801 to 2999 are written.
                if (item.Year is > 1800 and < 3000)
                {
                    x.WriteElementString("date", item.Year.Value.ToString(CultureInfo.InvariantCulture));
                }

                // Categories are cleaned and dropped if empty. Case-insensitive duplicates keep
                // their first spelling, and at most 12 are written.
                foreach (var category in item.Categories.Select(c => XmlText(c, 80))
                             .Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(12))
                {
                    x.WriteElementString("category", category);
                }

                var image = SafeImage(item.Image);
                if (image.Length > 0)
                {
                    x.WriteStartElement("icon");
                    x.WriteAttributeString("src", image);
                    x.WriteEndElement();
                }

                // xmltv_ns numbers are zero-based, so Season 3 and Number 5 give "2.4.". A null or
                // zero value leaves its part empty. The Series flag alone gives "..", and so does
                // Season 0, because it starts the element without filling the part.
                if (item.Season is >= 0 || item.Number is >= 0 || item.Series)
                {
                    x.WriteStartElement("episode-num");
                    x.WriteAttributeString("system", "xmltv_ns");
                    x.WriteString((item.Season > 0 ? (item.Season.Value - 1).ToString(CultureInfo.InvariantCulture) : string.Empty)
                        + "." + (item.Number > 0 ? (item.Number.Value - 1).ToString(CultureInfo.InvariantCulture) : string.Empty) + ".");
                    x.WriteEndElement();
                }

                // These flags are written as empty elements; only their presence carries meaning.
                if (item.Repeat)
                {
                    x.WriteElementString("previously-shown", string.Empty);
                }

                if (item.Premiere)
                {
                    x.WriteElementString("premiere", string.Empty);
                }

                if (item.Live)
                {
                    x.WriteElementString("live", string.Empty);
                }

                // The rating is nested as rating/value and is written only if it is not empty
                // after cleaning.
                var rating = XmlText(item.Rating, 20);
                if (rating.Length > 0)
                {
                    x.WriteStartElement("rating");
                    x.WriteElementString("value", rating);
                    x.WriteEndElement();
                }

                x.WriteEndElement();
            }

            x.WriteEndElement();
            x.WriteEndDocument();
        }

        return output.ToString();
    }

    public static string Playlist(
        IEnumerable<MultiLiveChannel> channels,
        string group,
        string baseUrl,
        string instance,
        string streamKey)
    {
        // Streams are signed with the stream secret, logos with the image secret of the same key.
        var secret = Secret(streamKey, instance);
        // Every channel adds two lines: an EXTINF line with its attributes, then the stream URL.
        var output = new StringBuilder("#EXTM3U\n");
        foreach (var channel in channels)
        {
            // In EXTINF the text after the first comma is the display title, so commas are
            // replaced in the name and the group.
            var name = Plain(channel.Name, 120).Replace(',', ' ');
            var logo = channel.Logo
                ? " tvg-logo=\"" + ImageUrl(baseUrl, instance, ImageSecret(streamKey, instance), channel.Id) + "\""
                : string.Empty;
            // A channel named "News" with number "7" in group "Peer" gives #EXTINF:-1
            // tvg-id="<id>" tvg-chno="7" tvg-name="News" group-title="Peer",News. tvg-logo is
            // added only when the channel has a logo.
            output.Append(CultureInfo.InvariantCulture,
                $"#EXTINF:-1 tvg-id=\"{channel.Id}\" tvg-chno=\"{Plain(channel.Number, 20)}\" tvg-name=\"{name}\"{logo} group-title=\"{Plain(group, 60).Replace(',', ' ')}\",{name}\n");
            // The stream link carries the requesting instance and a token built from the stream
            // secret, the same shape SourceOfPath parses back.
            output.Append(baseUrl).Append(LocalPath).Append(instance)
                .Append('/').Append(MultiStreamToken.Build(secret, channel.Id)).Append('\n');
        }

        return output.ToString();
    }
}

/// <summary>
/// One guide entry, which GuideXml turns into a programme element.
/// </summary>
public class MultiLiveProgram
{
    public string Channel { get; set; } = string.Empty;
    /// <summary>
    /// Converted to UTC by XmlTime; End must be later than Start or the entry is skipped.
    /// </summary>
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Episode { get; set; } = string.Empty;
    public string Overview { get; set; } = string.Empty;
    /// <summary>
    /// Written only when it lies between 1800 and 3000, both excluded.
    /// </summary>
    public int? Year { get; set; }
    public List<string> Categories { get; set; } = new();
    public bool Series { get; set; }
    /// <summary>
    /// One-based; GuideXml subtracts one for xmltv_ns.
    /// </summary>
    public int? Season { get; set; }
    public int? Number { get; set; }
    public bool Repeat { get; set; }
    public bool Premiere { get; set; }
    public bool Live { get; set; }
    public string Rating { get; set; } = string.Empty;
    public string Image { get; set; } = string.Empty;
}
