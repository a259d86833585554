/*
 * Holds the option lists offered in the wish field, each a list of key/label pairs, and builds the
 * default set for quality, language, audio, video and music format. Defaults calls the private
 * List helper once per category, so every call returns new WishOption objects that a caller can
 * change without affecting another instance.
 */
namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Optionslisten des Wunschfelds – im Adminbereich pflegbar.</summary>
public class WishOptions
{
    /// <summary>Baut die Liste aus Schlüssel/Anzeigename; jeder Aufruf liefert neue Objekte.</summary>
    private static List<WishOption> List(params (string k, string v)[] items)
        => items.Select(i => new WishOption { Key = i.k, Label = i.v }).ToList();

    /// <summary>
    /// Keys are lowercase and short while labels are display text; other code checks incoming wish
    /// values against the keys, not the labels.
    /// </summary>
    public static WishOptions Defaults() => new()
    {
        Qualities = List(
            ("720p", "720p"), ("1080p", "1080p"), ("4k", "4K"),
            ("4khdr", "4K HDR"), ("3d", "3D")),
        Languages = List(
            ("de", "Deutsch"), ("en", "Englisch"), ("orig", "Originalton"),
            ("subde", "Dt. Untertitel")),
        Audio = List(
            ("stereo", "Stereo"), ("51", "5.1"), ("71", "7.1"),
            ("atmos", "Dolby Atmos"), ("truehd", "Dolby TrueHD"), ("dtsx", "DTS:X"),
            ("dtshd", "DTS-HD MA")),
        Video = List(
            ("hdr10", "HDR10"), ("hdr10plus", "HDR10+"), ("dv", "Dolby Vision"),
            ("h264", "H.264"), ("hevc", "H.265 (HEVC)"), ("av1", "AV1")),
        MusicFormats = List(
            ("flac", "FLAC"), ("hires", "Hi-Res (24 Bit)"), ("mp3", "MP3 320"),
            ("aac", "AAC"))
    };

    /// <summary>
    /// Each list starts empty, so a category missing from the stored JSON reads back as an empty
    /// list rather than null.
    /// </summary>
    public List<WishOption> Qualities { get; set; } = [];
    public List<WishOption> Languages { get; set; } = [];
    public List<WishOption> Audio { get; set; } = [];
    public List<WishOption> Video { get; set; } = [];
    /// <summary>Musik-Formatwünsche.</summary>
    public List<WishOption> MusicFormats { get; set; } = [];
}
