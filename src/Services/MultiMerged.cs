namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Festlegung einer gemeinsamen Ansicht.</summary>
public class MultiMergedLibrary
{
    /// <summary>Kennung der gemeinsamen Ansicht.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Name, wie ihn der Empfänger sieht.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>„movies" oder „tvshows".</summary>
    public string Type { get; set; } = string.Empty;
}

/// <summary>Beigetretene gemeinsame Ansicht mit Besitzer und beteiligten Bibliotheken.</summary>
public class MultiJoinedLibrary : MultiMergedLibrary
{
    public string Owner { get; set; } = string.Empty;

    public List<string> Libraries { get; set; } = new();
}

/// <summary>Offene Anfrage auf der Seite, die Bilder hört.</summary>
public class MultiMergedOffer : MultiMergedLibrary
{
    /// <summary>Herkunftsbibliothek der Bilder.</summary>
    public string ImageLibrary { get; set; } = string.Empty;
}

/// <summary>Regeln der gemeinsamen Ansicht.</summary>
public static class MultiMerged
{
    /// <summary>Filme und Serien.</summary>
    public static bool ValidType(string type) => type is "movies" or "tvshows";

    /// <summary>Steuerzeichen und in Dateinamen ungültige Zeichen raus, Grenze 60 Zeichen.</summary>
    public static string CleanName(string? name)
    {
        var kept = new string((name ?? string.Empty).Where(c => !char.IsControl(c) && !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
        // The name is trimmed before it is cut, so a result of 60 characters may end in a space.
        return kept.Length <= 60 ? kept : kept[..60];
    }

    /// <summary>Aus einer Liste aus dem Netz Kennungen formen: gültig, ohne Dubletten, höchstens hundert.</summary>
    public static List<string> CleanIds(IEnumerable<string>? ids)
        => (ids ?? [])
            .Where(id => id != null && Guid.TryParse(id, out _))
            .Select(id => Guid.Parse(id).ToString("N"))
            .Distinct()
            .Take(100)
            .ToList();

    /// <summary>Medienart des eigenen Katalogs zum Typ der Festlegung.</summary>
    public static string ItemKind(string type) => type == "tvshows" ? "episode" : "movie";

    /// <summary>Behält Einträge beigetretener Ansichten, beim Import alle; die Gruppe wird zur Kennung der Ansicht.</summary>
    public static List<MultiCatalogItem> Filter(IEnumerable<MultiCatalogItem> items, IReadOnlyCollection<MultiJoinedLibrary> joined, bool importing)
    {
        var kept = new List<MultiCatalogItem>();
        foreach (var item in items)
        {
            // An item is kept only if its group names a joined view and its kind matches that
            // view's type. For example, a "tvshows" view takes "episode" entries.
            var library = joined.FirstOrDefault(j => j.Id == item.Group && ItemKind(j.Type) == item.Type);
            if (library != null || importing)
            {
                // This changes the passed items themselves. When importing, items with no matching
                // view get an empty group.
                item.Group = library?.Id ?? string.Empty;
                kept.Add(item);
            }
        }

        return kept;
    }

    /// <summary>Standardsymbol mit übernommenen Farben; falsches Format ergibt keins.</summary>
    public static string? DefaultIcon(IReadOnlyList<string>? colors)
    {
        // Exactly three colors are required, each "#" followed by six hex digits, such as
        // "#1a2b3c". Anything else gives null rather than a partly filled icon.
        if (colors == null || colors.Count != 3 || colors.Any(c => c == null || c.Length != 7 || c[0] != '#' || !c.Skip(1).All(Uri.IsHexDigit)))
        {
            return null;
        }

        using var stream = typeof(MultiMerged).Assembly.GetManifestResourceStream("Jellyfin.Plugin.BetterJellyfin.Web.icon.svg");
        if (stream == null)
        {
            return null;
        }

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd()
            .Replace("{{ACCENT}}", colors[0], StringComparison.Ordinal)
            .Replace("{{LIGHT}}", colors[1], StringComparison.Ordinal)
            .Replace("{{BUTTON}}", colors[2], StringComparison.Ordinal);
    }

    /// <summary>Wahr, wenn die Bytes mit «&lt;svg» beginnen.</summary>
    public static bool IsOwnSvg(byte[] bytes)
        => bytes.Length > 4 && bytes[0] == (byte)'<' && bytes[1] == (byte)'s' && bytes[2] == (byte)'v' && bytes[3] == (byte)'g';

    /// <summary>Größte erlaubte Logodatei.</summary>
    public const int MaxLogoBytes = 400 * 1024;

    /// <summary>Nutzdaten einer Logo-Angabe; Bilddatei per Signatur, nichts sonst.</summary>
    public static byte[]? LogoBytes(string? dataUri)
    {
        var at = dataUri?.IndexOf(";base64,", StringComparison.Ordinal) ?? -1;
        // A missing ";base64," marker or a non-image media type both give null. The declared type
        // is not trusted; the decoded bytes are checked by their signature.
        if (at < 0 || !dataUri!.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            var bytes = Convert.FromBase64String(dataUri[(at + ";base64,".Length)..]);
            // Oversized or unrecognized data gives null, the same as malformed base64.
            return bytes.Length <= MaxLogoBytes && MailImages.Detect(bytes) != null ? bytes : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}

/// <summary>Serverwerte für die Profilseite.</summary>
public class MultiServerStats
{
    /// <summary>Kataloggrößen und Nutzerzahlen.</summary>
    public int Movies { get; set; }
    public int Series { get; set; }
    public int Episodes { get; set; }
    public int Users { get; set; }
    public int Playing { get; set; }

    /// <summary>Laufwerke des Servers.</summary>
    public List<MultiVolume> Volumes { get; set; } = new();
}

/// <summary>Ein Laufwerk in den Serverwerten.</summary>
public class MultiVolume
{
    /// <summary>Bezeichnung des Laufwerks.</summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>Größe und freier Teil in Bytes.</summary>
    public long Total { get; set; }
    public long Free { get; set; }
}

/// <summary>Bild auf der Profilseite.</summary>
public class MultiProfileImage
{
    public string Id { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;
}

/// <summary>Profilseite.</summary>
public class MultiProfileData
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Symbol als Daten-URI (bis 400 KiB).</summary>
    public string Logo { get; set; } = string.Empty;

    /// <summary>Drei Farben: Betonung, Hell, Schaltfläche.</summary>
    public List<string> LogoColors { get; set; } = new();

    public List<MultiProfileImage> Images { get; set; } = new();

    public MultiServerStats? Stats { get; set; }
}
