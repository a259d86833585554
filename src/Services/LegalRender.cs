using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Turns an admin-owned document into the HTML shown on the legal page.
/// Both input formats boil down to a small safe subset, and both pass the
/// same last sanitising step: the admin is trusted, but a pasted snippet
/// should not be able to script the page or break out of it.
/// </summary>
public static partial class LegalRender
{
    public static string ToHtml(string source, string format,
        IReadOnlyDictionary<string, string> values, string servicesHtml)
    {
        // Any format other than "html" is read as Markdown, so an unknown or empty format value
        // still gets escaped output.
        var body = format == "html" ? Sanitize(source) : Markdown(source);
        // the placeholder alone on its own block becomes the service list
        body = body.Replace("<p>{{services}}</p>", "{{services}}", StringComparison.Ordinal);

        // Placeholders are replaced after sanitising, so the service list and the encoded values
        // are never run through Sanitize; servicesHtml must already be safe.
        return Placeholder().Replace(body, match =>
        {
            var name = match.Groups[1].Value;
            // "services" wins over a value of the same name in values.
            if (name == "services")
            {
                return servicesHtml;
            }
            // unknown placeholder: leave it visible rather than hide a mistake
            return values.TryGetValue(name, out var value) ? WebUtility.HtmlEncode(value) : match.Value;
        });
    }

    public static string ServicesHtml(IEnumerable<CookieService> services)
    {
        static string E(string? s) => WebUtility.HtmlEncode(s);
        var sb = new StringBuilder("<ul>");
        foreach (var service in services)
        {
            sb.Append("<li><strong>").Append(E(service.Name)).Append("</strong>");
            // Provider and Purpose are read for Length without a null check, so both must be
            // non-null here.
            if (service.Provider.Length > 0)
            {
                sb.Append(" (").Append(E(service.Provider)).Append(')');
            }
            if (service.Purpose.Length > 0)
            {
                sb.Append(": ").Append(E(service.Purpose));
            }
            sb.Append("</li>");
        }
        return sb.Append("</ul>").ToString();
    }

    public static string Markdown(string source)
    {
        var sb = new StringBuilder();
        string? list = null;                     // "ul" / "ol" while inside one
        var paragraph = new List<string>();

        void Flush()
        {
            if (paragraph.Count > 0)
            {
                // join with a break so a wrapped source line stays one paragraph on screen
                sb.Append("<p>").Append(string.Join("<br>", paragraph.Select(Inline))).Append("</p>\n");
                paragraph.Clear();
            }
        }
        void CloseList()
        {
            if (list != null)
            {
                sb.Append("</").Append(list).Append(">\n");
                list = null;
            }
        }

        // CRLF is folded first so TrimEnd and the line regexes see no stray carriage return on
        // Windows-saved text.
        foreach (var raw in source.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            var heading = HeadingRe().Match(line);
            var bullet = BulletRe().Match(line);
            var number = NumberRe().Match(line);

            // Every block-starting line ends the open paragraph before it is handled, so a heading
            // right under text is not swallowed into that paragraph.
            if (line.Length == 0 || heading.Success || bullet.Success || number.Success || RuleRe().IsMatch(line))
            {
                Flush();
            }

            if (heading.Success)
            {
                CloseList();
                var level = heading.Groups[1].Length;
                sb.Append("<h").Append(level).Append('>').Append(Inline(heading.Groups[2].Value))
                    .Append("</h").Append(level).Append(">\n");
            }
            else if (RuleRe().IsMatch(line))
            {
                CloseList();
                sb.Append("<hr>\n");
            }
            else if (bullet.Success || number.Success)
            {
                // Switching between "-" and "1." items closes one list and opens the other, so "-
                // a" then "1. b" gives a ul followed by an ol.
                var tag = bullet.Success ? "ul" : "ol";
                if (list != tag)
                {
                    CloseList();
                    list = tag;
                    sb.Append('<').Append(tag).Append(">\n");
                }
                sb.Append("<li>").Append(Inline((bullet.Success ? bullet : number).Groups[1].Value)).Append("</li>\n");
            }
            else if (line.Length == 0)
            {
                CloseList();
            }
            else
            {
                // Plain text ends a list, so a paragraph line never lands inside the previous list
                // element.
                CloseList();
                paragraph.Add(line);
            }
        }

        Flush();
        CloseList();
        return sb.ToString();
    }

    /// <summary>
    /// Bold, italic, code and links, escaped first so that author input can
    /// never come out as markup. Only the link URL schemes that cannot execute.
    /// </summary>
    private static string Inline(string text)
    {
        // Encoding runs before the inline regexes, so the only tags in the result are the ones
        // they add; URLs and link text are already encoded when copied in.
        var escaped = WebUtility.HtmlEncode(text);
        escaped = LinkRe().Replace(escaped, m =>
            "<a href=\"" + m.Groups[2].Value + "\" target=\"_blank\" rel=\"noopener noreferrer\">" + m.Groups[1].Value + "</a>");
        escaped = BoldRe().Replace(escaped, "<strong>$1</strong>");
        // The lookarounds keep the stars of "**" and of words like a*b from being read as italics;
        // bold is replaced first so its stars are gone by then.
        escaped = ItalicRe().Replace(escaped, "<em>$1</em>");
        return CodeRe().Replace(escaped, "<code>$1</code>");
    }

    /// <summary>
    /// Removes what lets a pasted snippet take over the page. Not a general
    /// HTML sanitiser — the admin is the trust boundary — it is the floor.
    /// </summary>
    public static string Sanitize(string html)
    {
        // Whole blocks go first; an unclosed block runs to the end of the text, so "<script>x"
        // drops everything after it.
        var clean = BlockRe().Replace(html, string.Empty);
        clean = SingleRe().Replace(clean, string.Empty);
        clean = EventRe().Replace(clean, string.Empty);
        // A script-capable URL is swapped for "#" instead of removing the attribute, keeping the
        // element's shape.
        return BadUrlRe().Replace(clean, m => IsScriptUrl(m.Groups[2].Value) ? m.Groups[1].Value + "=\"#\"" : m.Value);
    }

    private static bool IsScriptUrl(string value)
    {
        var withSemicolons = NumericRefRe().Replace(value.Trim('"', '\''), "$1;");
        var decoded = WebUtility.HtmlDecode(withSemicolons
            .Replace("&Tab;", "\t").Replace("&NewLine;", "\n").Replace("&colon;", ":"));
        var compact = new string(decoded.Where(c => c > ' ').ToArray());
        return ScriptSchemeRe().IsMatch(compact);
    }

    [GeneratedRegex(@"\{\{\s*(\w+)\s*\}\}")] private static partial Regex Placeholder();
    [GeneratedRegex(@"^(#{1,6})\s+(.+)$")] private static partial Regex HeadingRe();
    [GeneratedRegex(@"^\s*[-*]\s+(.+)$")] private static partial Regex BulletRe();
    [GeneratedRegex(@"^\s*\d+\.\s+(.+)$")] private static partial Regex NumberRe();
    [GeneratedRegex(@"^\s*(-{3,}|\*{3,})\s*$")] private static partial Regex RuleRe();
    /// <summary>
    /// Only links starting with http(s), mailto, "/" or "#" become anchors; anything else stays as
    /// literal bracket text.
    /// </summary>
    [GeneratedRegex(@"\[([^\]]+)\]\(((?:https?://|mailto:|/|#)[^\s)]*)\)")] private static partial Regex LinkRe();
    [GeneratedRegex(@"\*\*(.+?)\*\*")] private static partial Regex BoldRe();
    [GeneratedRegex(@"(?<![\*\w])\*([^*\n]+)\*(?![\*\w])")] private static partial Regex ItalicRe();
    [GeneratedRegex(@"`([^`]+)`")] private static partial Regex CodeRe();
    [GeneratedRegex(@"<(script|style|iframe|object|embed|form|svg|math|template|noscript)\b[\s\S]*?(</\1\s*>|$)", RegexOptions.IgnoreCase)]
    private static partial Regex BlockRe();
    [GeneratedRegex(@"<(/?)(link|meta|base|input|button|textarea|select)\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex SingleRe();
    [GeneratedRegex(@"[\s/]+on\w+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", RegexOptions.IgnoreCase)]
    private static partial Regex EventRe();
    [GeneratedRegex(@"\b(href|src|xlink:href|action|formaction)\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", RegexOptions.IgnoreCase)]
    private static partial Regex BadUrlRe();
    [GeneratedRegex(@"(&#(?>[xX][0-9a-fA-F]+|[0-9]+))(?!;)")]
    private static partial Regex NumericRefRe();
    [GeneratedRegex(@"^(?:javascript|data|vbscript):", RegexOptions.IgnoreCase)]
    private static partial Regex ScriptSchemeRe();
}
