using System;
using System.IO;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Injects the client script into the web client's index.html. The marker makes the patch idempotent, the
/// &lt;/head&gt; search is case-insensitive, and a missing &lt;/head&gt; falls back to &lt;/body&gt; and then to the
/// end of the file.
/// </summary>
public static class IndexHtmlPatcher
{
    private const string Marker = "<!-- BetterJellyfin -->";
    /// <summary>
    /// The tag must begin with Marker, or RemoveTag would never find it.
    /// </summary>
    private const string Tag = "<!-- BetterJellyfin --><script src=\"../BetterJellyfin/client.js\"></script>";

    public static bool Apply(string webPath)
    {
        // Unlike Remove, a missing index.html throws here.
        var path = Path.Combine(webPath, "index.html");
        var html = File.ReadAllText(path);
        var stripped = RemoveTag(html);
        var insertAt = stripped.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);

        // The client script goes in front of the first <script> so it loads before any other script. Fall back to
        // the end of the head when the markup has no earlier <script>.
        var firstScript = stripped.IndexOf("<script", StringComparison.OrdinalIgnoreCase);
        if (firstScript >= 0 && (insertAt < 0 || firstScript < insertAt))
        {
            insertAt = firstScript;
        }

        if (insertAt < 0)
        {
            // With no </head> and no <script>, insert before the last </body>, or else append at
            // the end.
            var bodyEnd = stripped.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            insertAt = bodyEnd < 0 ? stripped.Length : bodyEnd;
        }

        stripped = stripped.Insert(insertAt, Tag);
        // Comparing with the file as read means a page that already has one tag at the chosen spot
        // is not rewritten, and false is returned.
        if (stripped == html)
        {
            return false;
        }

        File.WriteAllText(path, stripped);
        return true;
    }

    public static void Remove(string webPath)
    {
        var path = Path.Combine(webPath, "index.html");
        if (!File.Exists(path))
        {
            return;
        }

        var html = File.ReadAllText(path);
        var stripped = RemoveTag(html);
        if (stripped != html)
        {
            File.WriteAllText(path, stripped);
        }
    }

    private static string RemoveTag(string html)
    {
        int at;
        while ((at = html.IndexOf(Marker, StringComparison.Ordinal)) >= 0)
        {
            var end = html.IndexOf("</script>", at, StringComparison.OrdinalIgnoreCase);
            // Without a closing script tag only the marker is cut, so the loop still ends.
            end = end < 0 ? at + Marker.Length : end + "</script>".Length;
            html = html.Remove(at, end - at);
        }

        return html;
    }
}
