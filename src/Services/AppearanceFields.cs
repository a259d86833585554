/*
 * Holds the fixed list of appearance settings, each with a key, a group, a German label, a kind
 * and, where needed, options or numeric bounds, and checks incoming JSON values against that list.
 * The static constructor builds the list once. Clean finds a field by key and returns the value in
 * a normal form for its kind, or null when the key is unknown or the value does not fit. Values
 * merges a saved profile with defaults taken from a fresh configuration, keeping one entry for
 * each field.
 */
using System.Text.Json;
using Jellyfin.Plugin.BetterJellyfin.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Describes the appearance fields and returns the saved value for each.
/// </summary>
public static class AppearanceFields
{
    /// <summary>
    /// Defines the All value.
    /// </summary>
    public static readonly Field[] All;

    /// <summary>
    /// Paired by index with ColorNames in the static constructor, and both hold 11 entries. A key
    /// added without a label at the same position makes the Select indexing throw while the type
    /// initializes.
    /// </summary>
    private static readonly string[] Colors =
    {
        "AccentColor", "AccentLightColor", "ButtonColor", "BgTopColor", "BgBottomColor", "HeaderColor",
        "DrawerColor", "SurfaceColor", "BorderColor", "TextColor", "DimTextColor",
    };

    private static readonly string[] ColorNames =
    {
        "Akzent", "Akzent hell", "Knöpfe", "Hintergrund oben", "Hintergrund unten", "Kopfleiste", "Seitenmenü und Menüs",
        "Flächen", "Rahmen", "Text", "Text gedimmt",
    };

    /// <summary>
    /// Declares the MaxCss value.
    /// </summary>
    public const int MaxCss = 50000;

    /// <summary>
    /// Static field initializers run before this body, so Colors and ColorNames are already filled
    /// when the list below reads them.
    /// </summary>
    static AppearanceFields()
    {
        var all = new List<Field>
        {
            new("DesignTheme", "Design", "Design-Stil", "choice", new[] {"", "red", "blue", "poster"}, new[] {"Better-Jellyfin", "Schwarz-Rot", "Nachtblau", "Plakat"}),
            new("BackgroundStyle", "Design", "Hintergrund", "choice", new[] {"Gradient", "Glow", "Solid"}, new[] {"Verlauf", "Verlauf mit Leuchten", "Einfarbig"}),
        };
        // Color fields carry no options and zero bounds, because Clean checks them only through
        // AppearancePresets.IsColor.
        all.AddRange(Colors.Select((k, i) => new Field(k, "Farben", ColorNames[i], "color")));
        // Each range field's Min and Max are the clamp bounds Clean applies, for example 70 to 150
        // for LayoutCardSize.
        all.AddRange(new[] {new Field("CornerRadius", "Form", "Ecken", "range", null, null, 0, 250),
            new Field("BlurStrength", "Form", "Unschärfe", "range", null, null, 0, 300),
            new Field("HeaderOpacity", "Form", "Deckkraft Kopfleiste", "range", null, null, 0, 100),
            new Field("AreaBgDim", "Form", "Bilder abdunkeln", "range", null, null, 0, 100),
            new Field("LayoutCardSize", "Layout", "Kartengröße", "range", null, null, 70, 150),
            new Field("LayoutCardTitles", "Layout", "Titel unter den Karten", "choice", new[] {"Show", "Hover", "Hide"}, new[] {"Immer", "Beim Überfahren", "Nie"}),
            new Field("LayoutDensity", "Layout", "Abstand zwischen den Reihen", "choice", new[] {"Compact", "Normal", "Airy"}, new[] {"Kompakt", "Normal", "Luftig"}),
            new Field("LayoutContentWidth", "Layout", "Inhaltsbreite am Computer", "choice", new[] {"Full", "Wide", "Centered"}, new[] {"Volle Breite", "Breit", "Mittig"}),
            new Field("LayoutHeader", "Layout", "Kopfleiste am Computer", "choice", new[] {"Bar", "Floating", "Transparent"}, new[] {"Leiste", "Schwebend", "Durchsichtig"}),
            new Field("MediaMode", "Layout", "Medien", "choice", new[] {"Combined", "Separate"}, new[] {"Zusammen", "Getrennt"}),
            new Field("TvOriginalHome", "Layout", "Originale Startseite auf dem Fernseher", "toggle"),
            new Field("IntroStyle", "Intro und Vorschau", "Intro", "choice", new[] {"Zoom", "Fade", "Morph", "Particles", "Reveal"}, new[] {"Zoom-Flug", "Fade-in", "Morphing", "Partikel", "Enthüllung"}),
            new Field("IntroOnLogin", "Intro und Vorschau", "Intro nach der Anmeldung", "toggle"),
            new Field("ReplaceSpinner", "Intro und Vorschau", "Eigener Ladekreis", "toggle"),
            new Field("HoverPreview", "Intro und Vorschau", "Vorschau beim Überfahren", "choice", new[] {"Trailer", "Image", "Off"}, new[] {"Trailer", "Nur Bild", "Aus"}),
            new Field("CustomCss", "Eigenes CSS", "Eigenes CSS", "css"),
        });
        All = all.ToArray();
    }

    /// <summary>
    /// Defines the record Field.
    /// </summary>
    public sealed record Field(string Key, string Group, string Label, string Kind, string[]? Options = null, string[]? Names = null, int Min = 0, int Max = 0);

    /// <summary>
    /// Defines the Find operation.
    /// </summary>
    public static Field? Find(string key) => All.FirstOrDefault(f => f.Key == key);

    /// <summary>
    /// Defines the Clean operation.
    /// </summary>
    public static JsonElement? Clean(string key, JsonElement value)
    {
        // The lookup uses exact, case-sensitive key equality.
        var field = Find(key);
        if (field == null)
        {
            return null;
        }

        switch (field.Kind)
        {
            case "color":
                // Only a string that IsColor accepts is kept, and it is stored in lower case.
                return value.ValueKind == JsonValueKind.String && AppearancePresets.IsColor(value.GetString())
                    ? JsonSerializer.SerializeToElement(value.GetString()!.ToLowerInvariant()) : null;
            case "choice":
                // Options is read without a null check, so every choice field must supply it.
                // Matching is exact: "red" passes and "Red" gives null. The empty string is a
                // valid DesignTheme option.
                return value.ValueKind == JsonValueKind.String && field.Options!.Contains(value.GetString()!)
                    ? JsonSerializer.SerializeToElement(value.GetString()!) : null;
            case "range":
                // Integers outside the bounds are clamped, not rejected. CornerRadius 400 becomes
                // 250 and -5 becomes 0. Fractions such as 12.5, and numbers too large for Int32,
                // fail TryGetInt32 and give null.
                return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
                    ? JsonSerializer.SerializeToElement(Math.Clamp(number, field.Min, field.Max)) : null;
            case "toggle":
                // Only JSON true or false is accepted. The string "true" gives null.
                return value.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? JsonSerializer.SerializeToElement(value.GetBoolean()) : null;
            case "css":
                // Text longer than 50000 UTF-16 characters is rejected as a whole, not shortened.
                return value.ValueKind == JsonValueKind.String && value.GetString()!.Length <= MaxCss
                    ? JsonSerializer.SerializeToElement(value.GetString()!) : null;
            default:
                // A kind with no case here makes any value invalid.
                return null;
        }
    }

    /// <summary>
    /// Defines the Values operation.
    /// </summary>
    public static Dictionary<string, JsonElement> Values(IReadOnlyDictionary<string, JsonElement> profile)
    {
        // Defaults come from a new PluginConfiguration, so saved settings never feed the fallback.
        // Every key in All must be present in the snapshot, or the lookup below throws
        // KeyNotFoundException.
        var defaults = AppearanceProfiles.Snapshot(new PluginConfiguration());
        // The result has exactly one entry per field. Profile keys that are not fields are
        // dropped, and values that fail Clean fall back to the default instead of raising an
        // error.
        return All.ToDictionary(
            f => f.Key,
            f => profile.TryGetValue(f.Key, out var value) && Clean(f.Key, value) is { } cleaned ? cleaned : defaults[f.Key],
            StringComparer.Ordinal);
    }
}
