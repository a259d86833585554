using System;
using System.Collections.Generic;
using System.Linq;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Ein Eintrag des Katalogs — ein Film, eine Folge oder eine Serie.
/// </summary>
public class MultiCatalogItem
{
    /// <summary>Gibt die Jellyfin-ID des Eintrags an.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Gibt die Art des Eintrags an.</summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>Gibt den Titel des Eintrags an.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Gibt das Erscheinungsjahr an.</summary>
    public int? Year { get; set; }

    /// <summary>Gibt die IMDb-ID an.</summary>
    public string Imdb { get; set; } = string.Empty;

    /// <summary>Gibt die TMDB-ID an.</summary>
    public string Tmdb { get; set; } = string.Empty;

    /// <summary>Gibt die TVDB-ID an.</summary>
    public string Tvdb { get; set; } = string.Empty;

    /// <summary>Gibt die Staffelnummer bei Folgen an.</summary>
    public int? Season { get; set; }

    /// <summary>Gibt die Folgennummer bei Folgen an.</summary>
    public int? Episode { get; set; }

    /// <summary>Gibt den Titel der übergeordneten Serie an.</summary>
    public string SeriesTitle { get; set; } = string.Empty;

    /// <summary>Gibt das Erscheinungsjahr der Serie an.</summary>
    public int? SeriesYear { get; set; }

    /// <summary>Gibt die IMDb-ID der Serie an.</summary>
    public string SeriesImdb { get; set; } = string.Empty;

    /// <summary>Gibt die TMDB-ID der Serie an.</summary>
    public string SeriesTmdb { get; set; } = string.Empty;

    /// <summary>Gibt die TVDB-ID der Serie an.</summary>
    public string SeriesTvdb { get; set; } = string.Empty;

    /// <summary>
    /// Gibt den Schlüssel der Quelle an.
    /// </summary>
    public string Group { get; set; } = string.Empty;

    /// <summary>Gibt die Jellyfin-Bibliothek des Eintrags an.</summary>
    public string Library { get; set; } = string.Empty;

    /// <summary>Gibt die Länge in Ticks an.</summary>
    public long? RunTimeTicks { get; set; }
}

/// <summary>
/// Eine Seite aus dem Katalog.
/// </summary>
public class MultiCatalogPage
{
    /// <summary>
    /// Gibt die Einträge dieser Seite an.
    /// </summary>
    public List<MultiCatalogItem> Items { get; set; } = new();

    /// <summary>Gibt die Gesamtzahl an.</summary>
    public int Total { get; set; }
}

/// <summary>
/// Wonach der Katalog gefiltert wird.
/// </summary>
public class MultiCatalogRequest
{
    /// <summary>Gibt die Quellen an, die einbezogen werden.</summary>
    public List<string> Groups { get; set; } = new();

    /// <summary>Gibt den Startindex an.</summary>
    public int Start { get; set; }
}

/// <summary>
/// Die Stelle, an der eine Sache in einem anderen Jellyfin liegt.
/// </summary>
public class MultiMirrorSource
{
    /// <summary>Gibt die Jellyfin-ID des Eintrags an.</summary>
    public string ItemId { get; set; } = string.Empty;

    /// <summary>Gibt die Jellyfin-Bibliothek des Eintrags an.</summary>
    public string Library { get; set; } = string.Empty;

    /// <summary>Gibt den Namen der Jellyfin-Instanz an.</summary>
    public string Instance { get; set; } = string.Empty;
}

/// <summary>
/// Ein Eintrag aus dem Spiegelvergleich.
/// </summary>
public class MultiMirrorEntry
{
    /// <summary>
    /// Gibt die Quellen an.
    /// </summary>
    public List<MultiMirrorSource> Sources { get; set; } = new();

    /// <summary>
    /// Gibt die Festlegungen an, in denen diese Sache vertreten ist.
    /// </summary>
    public List<MultiMirrorPin> Pins { get; set; } = new();

    /// <summary>
    /// Gibt an, ob die Vorlage auf diesem Jellyfin liegt.
    /// </summary>
    public bool Local { get; set; }

    /// <summary>Gibt den Eintragsschlüssel an.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Gibt den Sachschlüssel an.</summary>
    public string MediaKey { get; set; } = string.Empty;

    /// <summary>Gibt den Titel an.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Prüft, ob der Eintrag diese Sache enthält.
    /// </summary>
    public bool Owns(string mediaKey)
    {
        // An entry can hold a thing through its own MediaKey or through any pin, so a key pinned
        // here counts as owned even if it differs from MediaKey.
        return MediaKey == mediaKey || Pins.Exists(p => p.MediaKey == mediaKey);
    }

    /// <summary>
    /// Gibt die Jellyfin-Instanz zurück, auf die eine Festlegung zeigt.
    /// </summary>
    public string? PinnedTo(string mediaKey)
    {
        // Only the first pin with a matching key counts; further pins for the same key are never
        // consulted.
        return Pins.Find(p => p.MediaKey == mediaKey)?.Instance;
    }

    /// <summary>
    /// Liefert die Quellen für diese Sache — nur die der festgelegten Instanz,
    /// sobald eine Festlegung besteht.
    /// </summary>
    public List<MultiMirrorSource> SourcesFor(string mediaKey)
    {
        var pinned = PinnedTo(mediaKey);
        // Without a pin all sources are returned as the same list instance, so changes to the
        // result change Sources; with a pin a filtered copy is returned, which is empty when no
        // source lives on the pinned instance.
        return pinned == null ? Sources : Sources.Where(s => s.Instance == pinned).ToList();
    }
}

/// <summary>
/// Eine Festlegung an einer Eintragszeile.
/// </summary>
public class MultiMirrorPin
{
    /// <summary>
    /// Gibt die festgelegte Jellyfin-Instanz an.
    /// </summary>
    public string Instance { get; set; } = string.Empty;

    /// <summary>
    /// Gibt die Sache an, die dort liegen soll.
    /// </summary>
    public string MediaKey { get; set; } = string.Empty;
}

/// <summary>
/// Ein in sich doppelt vorhandener Eintrag.
/// </summary>
public class MultiMirrorDuplicate
{
    /// <summary>Gibt den Titel an.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Gibt an, wo der Doppeleintrag liegt.</summary>
    public string Instance { get; set; } = string.Empty;

    /// <summary>Gibt die Art der Doppelung an.</summary>
    public string Kind { get; set; } = string.Empty;
}

/// <summary>
/// Der Stand des Spiegelvergleichs.
/// </summary>
public class MultiMirrorState
{
    /// <summary>
    /// Gibt die Einträge an.
    /// </summary>
    public List<MultiMirrorEntry> Entries { get; set; } = new();

    /// <summary>
    /// Gibt die Doppeleinträge an.
    /// </summary>
    public List<MultiMirrorDuplicate> Duplicates { get; set; } = new();

    /// <summary>Gibt die Zahl der doppelten Einträge auf dem eigenen Jellyfin an.</summary>
    public int LocalDuplicates { get; set; }

    /// <summary>Gibt die Zahl der doppelten Einträge auf den anderen Jellyfin an.</summary>
    public int RemoteDuplicates { get; set; }

    /// <summary>Gibt die Zahl der Einträge ohne verlässliche Kennung an.</summary>
    public int NoIdentity { get; set; }

    /// <summary>Gibt die Dateien an.</summary>
    public List<string> Files { get; set; } = new();

    /// <summary>Gibt die Zeit der Aktualisierung an.</summary>
    public DateTime? BuiltAt { get; set; }
}

/// <summary>
/// Die Herstellungsvorschrift eines Spiegels.
/// </summary>
public sealed class MultiMirrorPlan
{
    /// <summary>
    /// Gibt die Dateien an.
    /// </summary>
    public Dictionary<string, string> Files { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Gibt die Einträge an.
    /// </summary>
    public List<MultiMirrorEntry> Entries { get; } = new();

    /// <summary>
    /// Gibt die Doppeleinträge an.
    /// </summary>
    public List<MultiMirrorDuplicate> Duplicates { get; } = new();

    /// <summary>Gibt die Zahl der doppelten Einträge auf dem eigenen Jellyfin an.</summary>
    public int LocalDuplicates { get; set; }

    /// <summary>Gibt die Zahl der doppelten Einträge auf den anderen Jellyfin an.</summary>
    public int RemoteDuplicates { get; set; }

    /// <summary>Gibt die Zahl der Einträge ohne verlässliche Kennung an.</summary>
    public int NoIdentity { get; set; }
}
