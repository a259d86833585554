using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Jellyfin.Plugin.BetterJellyfin
{
    /// <summary>
    /// Rewrites the editors' CSS so text and surfaces follow the client's theme. Jellyfin
    /// already paints every surface from --jf-palette-*, so the plugin borrows them. The
    /// fullscreen layers keep the editors' own colours, being dark over video and photos
    /// by nature.
    /// </summary>
    public static partial class NativeTheme
    {
        /// <summary>
        /// Fallbacks apply where the client defines no palette: white text on a near-black paper.
        /// </summary>
        public const string Variables = ":root { --bj-native: 1; --bj-fg: var(--jf-palette-text-primary, #fff); --bj-surface: var(--jf-palette-background-paper, #1c1c1c); }";

        // Fullscreen layers — dark over video, photos, music or the hero art by nature,
        // so they keep the editors' colours whatever theme the viewer runs.
        [GeneratedRegex("Preview|Cinema|Trailer|Osd|Up[Nn]ext|Skip|bjDH|Hero|Poster|Backdrop|Overlay|Video|Intro|Volume")]
        private static partial Regex OverPicture();

        // A rule whose background is an accent or a gradient: white text on it keeps its
        // own colour.
        [GeneratedRegex(@"background(?:-color)?\s*:[^;]*(?:--bj-(?:accent|button)|#dc2626|#7c3aed|#9b5de5|linear-gradient)", RegexOptions.IgnoreCase)]
        private static partial Regex OnAccent();

        /// <summary>
        /// Rules under :root or with a fullscreen-layer selector are returned unchanged, which
        /// keeps Variables intact too.
        /// </summary>
        public static string Apply(string css)
            => Rule().Replace(css, m =>
            {
                var selector = m.Groups[1].Value;
                var body = m.Groups[2].Value;
                // Plain substring test on the selector: any class name containing e.g. "Video"
                // also keeps its colours.
                if (selector.Contains(":root", StringComparison.Ordinal) || OverPicture().IsMatch(selector)) return m.Value;
                // Decided once per rule, so one accent background protects the white text of every
                // declaration in it.
                var onAccent = OnAccent().IsMatch(body);
                return selector + "{" + Declaration().Replace(body, d =>
                {
                    // The property is matched lower-cased; its original spelling is kept.
                    var property = d.Groups[1].Value.ToLowerInvariant();
                    // Only colour-bearing properties are rewritten; everything else in the body
                    // passes through untouched.
                    return d.Groups[1].Value + ":" + Value(property, d.Groups[2].Value, onAccent);
                }) + "}";
            });

        private static string Value(string property, string value, bool onAccent)
        {
            var text = property is "color" or "fill" or "stroke";
            // Backgrounds and borders count as areas; only these turn dark shades into the
            // surface.
            var area = property.StartsWith("background", StringComparison.Ordinal) || property.StartsWith("border", StringComparison.Ordinal);
            value = Hex().Replace(value, m =>
            {
                var hex = m.Value[1..].ToLowerInvariant();
                // Short form is doubled out first, e.g. "fff" becomes "ffffff", so the comparisons
                // below see one spelling.
                if (hex.Length == 3) hex = string.Concat(hex.Select(c => new string(c, 2)));
                if (hex == "b07ff0") return "var(--bj-accent-light)";
                if (hex is "9b5de5" or "7c3aed") return "var(--bj-accent)";
                var r = Convert.ToInt32(hex[..2], 16);
                var g = Convert.ToInt32(hex[2..4], 16);
                var b = Convert.ToInt32(hex[4..], 16);
                // Near-white text follows the viewer's text colour, except on an accent,
                // where it keeps its own.
                if (text && !onAccent && Math.Min(r, Math.Min(g, b)) >= 200) return "var(--bj-fg)";
                // Dark gradient stops: always a surface, whatever their exact shade.
                return area && r + g + b > 0 && Math.Max(r, Math.Max(g, b)) < 60 ? "var(--bj-surface)" : m.Value;
            });
            // White transparencies follow the viewer's text colour (except text on an accent),
            // the accent shades follow the theme's accent, and dark ones on areas the surface;
            // each keeps its opacity.
            value = Rgba().Replace(value, m =>
            {
                var r = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                var g = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                var b = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                var percent = (double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) * 100).ToString("0.#", CultureInfo.InvariantCulture);
                if (r == 255 && g == 255 && b == 255 && !(onAccent && text)) return $"color-mix(in srgb, var(--bj-fg) {percent}%, transparent)";
                if ((r == 124 && g == 58 && b == 237) || (r == 155 && g == 93 && b == 229)) return $"color-mix(in srgb, var(--bj-accent) {percent}%, transparent)";
                if (r == 176 && g == 127 && b == 240) return $"color-mix(in srgb, var(--bj-accent-light) {percent}%, transparent)";
                return area && r + g + b > 0 && Math.Max(r, Math.Max(g, b)) < 60 ? $"color-mix(in srgb, var(--bj-surface) {percent}%, transparent)" : m.Value;
            });
            // The keyword white is replaced last, and only in text properties off an accent.
            return text && !onAccent ? White().Replace(value, "var(--bj-fg)") : value;
        }

        [GeneratedRegex(@"([^{}]+)\{([^{}]*)\}")]
        private static partial Regex Rule();
        [GeneratedRegex(@"(?<![\w-])(background(?:-color)?|color|border(?:-(?:top|right|bottom|left))?(?:-color)?|outline(?:-color)?|fill|stroke)\s*:\s*([^;{}""']+)", RegexOptions.IgnoreCase)]
        private static partial Regex Declaration();
        /// <summary>
        /// A colour right after a comma is left alone, so a gradient's later stops keep their exact
        /// value.
        /// </summary>
        [GeneratedRegex(@"(?<!,\s*)#(?:[0-9a-fA-F]{6}|[0-9a-fA-F]{3})\b")]
        private static partial Regex Hex();
        [GeneratedRegex(@"rgba\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*,\s*([\d.]+)\s*\)")]
        private static partial Regex Rgba();
        [GeneratedRegex(@"\bwhite\b", RegexOptions.IgnoreCase)]
        private static partial Regex White();
    }
}
