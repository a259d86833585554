/*
 * Holds the fixed list of nine named presets and helpers to look one up, expand it into full
 * setting values, and check colors. Every preset starts from the eleven color entries built by
 * Colors, and several add non-color settings on top. Values starts from a snapshot of a fresh
 * default configuration and overwrites only the keys that snapshot already has. IsColor and
 * Contrast both work on "#rrggbb" strings, and Contrast follows the WCAG relative-luminance
 * formula.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Jellyfin.Plugin.BetterJellyfin.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Neun fertige Komplettsets für die Startseite. Ein Set setzt nur die Werte,
/// die es ändern will, alle übrigen Einstellungen erhalten ihren Standardwert.
/// </summary>
public static partial class AppearancePresets
{
    /// <summary>Die neun Komplettsets in der Reihenfolge der Anzeige.</summary>
    public static readonly Preset[] All =
    [
        new(
            "midnight",
            "Mitternacht",
            "Das gewohnte Lila auf fast schwarzem Grund. Ruhig und edel.",
            Colors("#9b5de5", "#b794f4", "#7c3aed", "#14151d", "#0a0b10", "#1e2029", "#2e3140", "#e5e7eb", "#a1a5b3")),
        new(
            "graphite",
            "Graphit",
            "Neutrales Grau mit zurückhaltendem Blau. Lenkt am wenigsten von Bildern ab.",
            Colors("#8ea2c8", "#b4c3df", "#46597e", "#18191c", "#0f1012", "#232428", "#36383e", "#e4e4e7", "#a1a1aa")),
        new(
            "ocean",
            "Ozean",
            "Tiefes Nachtblau mit klarem Himmelblau.",
            Colors("#38bdf8", "#7dd3fc", "#0369a1", "#0f1b2b", "#07101b", "#16263a", "#243b55", "#e2e8f0", "#9aa8bb")),
        new(
            "forest",
            "Wald",
            "Dunkles Grün mit frischem Mint.",
            Colors("#34d399", "#6ee7b7", "#047857", "#0f1d18", "#07110d", "#172a23", "#26413a", "#e2ece8", "#9fb5ad")),
        new(
            "cinema",
            "Kino",
            "Samtrot auf warmem Schwarz, wie im Kinosaal.",
            Colors("#f43f5e", "#fb7185", "#be123c", "#171012", "#0b0809", "#241a1d", "#3b2a2f", "#f1e7e9", "#b8a7ab")),
        new(
            "contrast",
            "Hoher Kontrast",
            "Reines Schwarz, weiße Schrift, keine Unschärfe. Gut lesbar auf Fernsehern und für schwache Augen.",
            new Dictionary<string, object>(Colors("#c084fc", "#d8b4fe", "#9333ea", "#000000", "#000000", "#171717", "#6b6b6b", "#ffffff", "#d4d4d4"), StringComparer.Ordinal)
            {
                ["HeaderOpacity"] = 100,
                ["BlurStrength"] = 0,
                ["BackgroundStyle"] = "Solid",
                ["LayoutCardSize"] = 125,
                ["LayoutCardTitles"] = "Show",
                ["LayoutDensity"] = "Airy",
            }),
        new(
            "red",
            "Schwarz-Rot",
            "Streaming-Stil: tiefes Schwarz, kräftiges Rot, flache Karten mit großem Zoom und durchsichtige Kopfleiste.",
            new Dictionary<string, object>(Colors("#e50914", "#ff4d57", "#b20710", "#141414", "#141414", "#232323", "#333333", "#e5e5e5", "#b3b3b3"), StringComparer.Ordinal)
            {
                ["BackgroundStyle"] = "Solid",
                ["CornerRadius"] = 30,
                ["BlurStrength"] = 40,
                ["HeaderOpacity"] = 0,
                ["IntroStyle"] = "Reveal",
                ["HoverPreview"] = "Trailer",
                ["DesignTheme"] = "red",
                ["LayoutCardSize"] = 115,
                ["LayoutCardTitles"] = "Hide",
                ["LayoutDensity"] = "Compact",
                ["LayoutContentWidth"] = "Full",
                ["LayoutHeader"] = "Transparent"
            }),
        new(
            "blue",
            "Nachtblau",
            "Familien-Stil: Nachtblau mit Leuchten, weich gerundete Karten mit hellem Rand beim Überfahren.",
            new Dictionary<string, object>(Colors("#0063e5", "#4f9bff", "#0063e5", "#1a1d29", "#0c0e15", "#262a3a", "#3a3f52", "#f9f9f9", "#cacaca"), StringComparer.Ordinal)
            {
                ["BackgroundStyle"] = "Glow",
                ["CornerRadius"] = 120,
                ["BlurStrength"] = 120,
                ["HeaderOpacity"] = 85,
                ["IntroStyle"] = "Particles",
                ["HoverPreview"] = "Trailer",
                ["DesignTheme"] = "blue",
                ["LayoutCardSize"] = 105,
                ["LayoutCardTitles"] = "Hover",
                ["LayoutDensity"] = "Airy",
                ["LayoutContentWidth"] = "Wide",
                ["LayoutHeader"] = "Floating"
            }),
        new(
            "poster",
            "Plakat",
            "Schmale, fette Großbuchstaben wie auf einem Plakat, Rot nur als Akzent mit roten Überzeilen und Links mit ».",
            new Dictionary<string, object>(Colors("#cc0000", "#ff4d4d", "#b30000", "#1a1a1a", "#0d0d0d", "#242424", "#3a3a3a", "#f2f2f2", "#b0b0b0"), StringComparer.Ordinal)
            {
                ["BackgroundStyle"] = "Solid",
                ["CornerRadius"] = 20,
                ["BlurStrength"] = 30,
                ["HeaderOpacity"] = 90,
                ["IntroStyle"] = "Reveal",
                ["HoverPreview"] = "Trailer",
                ["DesignTheme"] = "poster",
                ["LayoutCardSize"] = 110,
                ["LayoutCardTitles"] = "Show",
                ["LayoutDensity"] = "Airy",
                ["LayoutContentWidth"] = "Wide",
                ["LayoutHeader"] = "Bar"
            }),
    ];

    /// <summary>
    /// Nine arguments give eleven keys, because top is also used for HeaderColor and DrawerColor.
    /// In every preset built here, header, drawer and upper background therefore share one color.
    /// The ordinal comparer makes keys case-sensitive, so they must match the snapshot's key names
    /// exactly.
    /// </summary>
    private static Dictionary<string, object> Colors(
        string accent,
        string light,
        string button,
        string top,
        string bottom,
        string surface,
        string border,
        string text,
        string dim)
    {
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["AccentColor"] = accent,
            ["AccentLightColor"] = light,
            ["ButtonColor"] = button,
            ["BgTopColor"] = top,
            ["BgBottomColor"] = bottom,
            ["HeaderColor"] = top,
            ["DrawerColor"] = top,
            ["SurfaceColor"] = surface,
            ["BorderColor"] = border,
            ["TextColor"] = text,
            ["DimTextColor"] = dim,
        };
    }

    /// <summary>Sucht ein Set per Kennung.</summary>
    public static Preset? Find(string id)
    {
        // The match is case-sensitive, and an unknown id gives null.
        return All.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>
    /// Anzeigewerte eines Sets als Bestandsliste. <see cref="AppearanceProfiles.Snapshot"/>
    /// füllt alle bekannten Einstellungen mit den Standardwerten vor, das Set
    /// überschreibt anschließend nur seine eigenen Einträge. Der Rest behält
    /// den Standard.
    /// </summary>
    public static Dictionary<string, System.Text.Json.JsonElement> Values(Preset preset)
    {
        // A new default configuration is used on each call, so the result is a fresh dictionary
        // and the shared preset data is never changed.
        var current = AppearanceProfiles.Snapshot(new PluginConfiguration());

        foreach (var (key, value) in preset.Values)
        {
            // Preset keys that the snapshot does not know are skipped silently, so a misspelled
            // key has no effect at all.
            if (current.ContainsKey(key))
            {
                // The runtime type is used so that an int stays a JSON number and a string stays a
                // JSON string, instead of being serialized as object.
                current[key] = JsonSerializer.SerializeToElement(value, value.GetType());
            }
        }

        return current;
    }

    /// <summary>
    /// The anchors require exactly six hex digits after the hash. "#fff" and "#ffffffaa" both fail.
    /// </summary>
    [GeneratedRegex("^#[0-9a-fA-F]{6}$", RegexOptions.CultureInvariant)]
    private static partial Regex ColorRule();

    /// <summary>Prüft, ob der Text ein 6-stelliger Hexwert mit Raute ist.</summary>
    public static bool IsColor(string? value)
    {
        // Null gives false rather than reaching the regex.
        return value is not null && ColorRule().IsMatch(value);
    }

    /// <summary>
    /// Kontrastverhältnis nach WCAG 2.x, Wert zwischen 1 (kein Unterschied)
    /// und 21 (Schwarz auf Weiß).
    /// </summary>
    public static double Contrast(string a, string b)
    {
        // Lum expects the "#rrggbb" shape that IsColor checks. Channel i reads the two hex digits
        // at offset 1+2i: red at 1-2, green at 3-4 and blue at 5-6.
        double Lum(string hex)
        {
            double Channel(int i)
            {
                double c = Convert.ToInt32(hex.Substring(1 + i * 2, 2), 16) / 255.0;
                // The channel is converted from sRGB to linear light. For example, 0xff gives 1.0
                // and 0x00 gives 0. Small values below the threshold are scaled linearly instead
                // of raised to a power.
                return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
            }

            // The weights sum to 1, so white has luminance 1.0 and black has 0.
            return 0.2126 * Channel(0) + 0.7152 * Channel(1) + 0.0722 * Channel(2);
        }

        double x = Lum(a), y = Lum(b);
        // Max over Min makes the order of the two arguments irrelevant. Black and white give 1.05
        // / 0.05 = 21, and two equal colors give 1.
        return (Math.Max(x, y) + 0.05) / (Math.Min(x, y) + 0.05);
    }

    /// <summary>Ein Komplettset: zusätzliche Anzeigewerte auf einen Schlag.</summary>
    public sealed record Preset(
        string Id,
        string Name,
        string Description,
        Dictionary<string, object> Values);
}
