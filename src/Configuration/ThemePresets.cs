/*
 * Holds named colour palettes for the theme: Keys lists eleven setting names, and each entry in
 * All pairs a German display name with one hex colour per key, matched by position.
 */
namespace Jellyfin.Plugin.BetterJellyfin.Configuration;

/// <summary>Ready-made palettes; each colour list follows the order of <see cref="Keys"/>.</summary>
public static class ThemePresets
{
    /// <summary>
    /// Position is the only link to the colours, so adding, removing or reordering a key changes
    /// the meaning of every preset and all ten arrays must be edited in step; index 5 is
    /// HeaderColor, for example, which gives "#1e2836" for Lila.
    /// </summary>
    public static readonly string[] Keys =
    [
        "AccentColor", "AccentLightColor", "ButtonColor", "BgTopColor", "BgBottomColor",
        "HeaderColor", "DrawerColor", "SurfaceColor", "BorderColor", "TextColor", "DimTextColor"
    ];

    /// <summary>
    /// Each tuple's first item is the display name and its second the colour array; nine of the ten
    /// presets repeat the same value for HeaderColor and DrawerColor, and only OLED-Schwarz gives
    /// them different values.
    /// </summary>
    public static readonly System.ValueTuple<string, string[]>[] All =
    [
        ("Lila", ["#9b5de5", "#b07ff0", "#7c3aed", "#1d2635", "#111827", "#1e2836", "#1e2836", "#384252", "#47505c", "#d1d5db", "#9ca3af"]),
        ("Mitternacht", ["#3b82f6", "#60a5fa", "#2563eb", "#16213a", "#0b1120", "#121c33", "#121c33", "#26344f", "#334466", "#dbe4f0", "#94a3b8"]),
        ("Smaragd", ["#10b981", "#34d399", "#059669", "#14272a", "#0a1517", "#122326", "#122326", "#24403f", "#2f5150", "#d5e6e1", "#94b3ab"]),
        ("Rubin", ["#e11d48", "#fb7185", "#be123c", "#2a1720", "#140b10", "#24141b", "#24141b", "#43262f", "#55323d", "#ecd9de", "#b89aa3"]),
        ("Bernstein", ["#f59e0b", "#fbbf24", "#d97706", "#29211a", "#14100c", "#241d16", "#241d16", "#423629", "#554433", "#ece3d6", "#b5a690"]),
        ("Graphit", ["#a1a1aa", "#d4d4d8", "#52525b", "#26262a", "#141416", "#202024", "#202024", "#38383e", "#4a4a52", "#e4e4e7", "#a1a1aa"]),
        ("OLED-Schwarz", ["#9b5de5", "#b07ff0", "#7c3aed", "#0a0a0a", "#000000", "#000000", "#0a0a0a", "#1c1c1e", "#2c2c2e", "#e5e5e5", "#9a9a9a"]),
        ("Nord", ["#88c0d0", "#8fbcbb", "#5e81ac", "#3b4252", "#2e3440", "#3b4252", "#3b4252", "#434c5e", "#4c566a", "#eceff4", "#a3acbf"]),
        ("Ozean", ["#06b6d4", "#22d3ee", "#0891b2", "#112a33", "#08161c", "#0f242c", "#0f242c", "#1f3d47", "#2a4f5b", "#d4eaf0", "#8fb3bd"]),
        ("Sonnenuntergang", ["#f97316", "#fb923c", "#ea580c", "#2b1a24", "#150d14", "#25161f", "#25161f", "#44293a", "#563447", "#f0dde3", "#bf9ba8"])
    ];
}
