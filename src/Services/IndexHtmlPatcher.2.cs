using System;
using System.IO;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

// Fügt das Skript des Plugins in die index.html von Jellyfin Web ein bzw. entfernt es wieder.
public static class IndexHtmlPatcher
{
    private const string Marker = "<!-- BetterJellyfin -->";
    private const string Tag = "<!-- BetterJellyfin --><script src=\"../BetterJellyfin/client.js\"></script>";

    // Gibt wahr zurück, wenn die Datei geändert werden musste.
    public static bool Apply(string webPath)
    {
        var file = Path.Combine(webPath, "index.html");
        var original = File.ReadAllText(file);
        // Existing tags are removed first, so repeated runs leave exactly one tag and change
        // nothing when it is already in place.
        var html = RemoveTag(original);

        // Vor dem ersten Skript oder im Kopf, damit es so früh wie möglich lädt.
        var head = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        var script = html.IndexOf("<script", StringComparison.OrdinalIgnoreCase);
        // The earlier of the first script and </head> is chosen. Without either, the tag goes
        // before the last </body>, or at the end.
        var at = script >= 0 && (head < 0 || script < head) ? script : head;
        if (at < 0) { var body = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase); at = body < 0 ? html.Length : body; }
        html = html.Insert(at, Tag);

        // Skipping the write leaves the file untouched when it is already current.
        if (html == original) { return false; }
        File.WriteAllText(file, html);
        return true;
    }

    public static void Remove(string webPath)
    {
        var file = Path.Combine(webPath, "index.html");
        // A missing file counts as nothing to remove.
        if (!File.Exists(file)) { return; }
        var original = File.ReadAllText(file);
        var html = RemoveTag(original);
        if (html != original) { File.WriteAllText(file, html); }
    }

    private static string RemoveTag(string html)
    {
        int start;
        while ((start = html.IndexOf(Marker, StringComparison.Ordinal)) >= 0)
        {
            var end = html.IndexOf("</script>", start, StringComparison.OrdinalIgnoreCase);
            // Without a closing script after the marker, only the marker is removed.
            end = end < 0 ? start + Marker.Length : end + "</script>".Length;
            html = html.Remove(start, end - start);
        }
        return html;
    }
}
